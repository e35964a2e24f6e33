/*
 * Collects document errors in memory, grouped by document type, and renders them to an HTML file
 * through XSLT. AddError finds the ClsError with a matching typeDocument and appends a
 * ClsErrorDocument to it, or creates a new group holding that document. makeHTML deletes any
 * earlier output, serializes the groups to XML, and applies the stylesheet from logXSL or the
 * embedded XSLErrorLogFile resource. It then empties the list, so each report covers only errors
 * added since the previous one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Xml;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Runtime.Serialization.Json;
using Sage.PE.Tools.ToolCr;
using QuariTra.Properties;
using System.Runtime.InteropServices;

namespace Sage.PE.Tools.ToolLog
{
    public interface IToolErrorLog
    {
        String logHTML { get; set; }
        String logXSL { get; set; }
        String logFile { get; set; }
        String logKey { get; set; }

        void makeHTML();
        int countErr();
        void AddError(string typeDocument, string codeDocument, DateTime dateDocument, string idClient);
    }

    [DataContract]
    public class ClsErrorDocument
    {
        [DataMember]
        public String codeDocument;
        [DataMember]
        public DateTime dateDocument;
        /// <summary>
        /// Filled from the idClient argument of AddError.
        /// </summary>
        [DataMember]
        public String idDocument;

        public ClsErrorDocument()
        {
            this.codeDocument = "";
            this.dateDocument = DateTime.Now;
            this.idDocument = "";
        }
        public ClsErrorDocument(string codeDoc, DateTime dateDoc, string idDoc)
        {
            this.codeDocument = codeDoc;
            this.dateDocument = dateDoc;
            this.idDocument = idDoc;
        }
        
    }

    [DataContract]
    public class ClsError
    {
        [DataMember]
        public String typeDocument;
        [DataMember]
        public List<ClsErrorDocument> lstDocument;



        /// <summary>
        /// Starts with one placeholder document dated now, so a group built this way reports one
        /// entry more than was added.
        /// </summary>
        public ClsError()
        {
            this.typeDocument = "";
            ClsErrorDocument doc = new ClsErrorDocument();
            lstDocument = new List<ClsErrorDocument>();
            lstDocument.Add(doc);
        }

        public ClsError(string typeDoc, string codeDoc, DateTime dateDoc, string idDoc)
        {
            this.typeDocument = typeDoc;
            if (this.lstDocument == null)
            {
                lstDocument = new List<ClsErrorDocument>();
            }
            // A group built by this constructor starts with exactly the one document passed in.
            lstDocument.Add(new ClsErrorDocument(codeDoc, dateDoc, idDoc));
        }
    }

    [ClassInterface(ClassInterfaceType.None)]
    public class ToolErrorLog : IToolErrorLog
    {
        private List<ClsError> lstError;
        private String journalHTML;
        private String journalXSL;
        private String journalJSON;
        private String journalKey;

        public String logHTML
        {
            set
            {
                journalHTML = value;
            }
            get
            {
                if (journalHTML == null)
                {
                    return ("C:\\journal.html");
                }
                else
                {
                    return (journalHTML);
                }
            }
        }

        public String logXSL
        {
            set
            {
                journalXSL = value;
            }
            get
            {
                if (journalXSL == null)
                {
                    return ("");
                }
                else
                {
                    return (journalXSL);
                }
            }
        }

        public String logFile
        {
            set
            {
                journalJSON = value;
            }
            get
            {
                if (journalJSON == null)
                {
                    return ("C:\\journal.json");
                }
                else
                {
                    return (journalJSON);
                }
            }
        }

        public String logKey
        {
            set
            {
                journalKey = value;
                // Setting this derives an encryption key, so values of 8 characters or fewer throw
                // here.
                cToolCr.CrKW = value;

            }
            get
            {
                if (journalKey == null)
                {
                    return ("");
                }
                else
                {
                    return (journalKey);
                }
            }
        }

        private clsToolCr cToolCr = new clsToolCr();
        public ToolErrorLog()
        {


        }

        public void AddError(string typeDocument, string codeDocument, DateTime dateDocument, string idClient)
        {
            ClsErrorDocument doc = new ClsErrorDocument(codeDocument, dateDocument, idClient);

            if (lstError == null)
            {
                lstError = new List<ClsError>();
            }
            // Matching is exact and case-sensitive. Two AddError calls with "Facture" and one with
            // "facture" give two groups, and the first of them holds two documents.
            ClsError lstE = lstError.Find(x => x.typeDocument == typeDocument);

            if (lstE == null)
            {
                ClsError newEr = new ClsError(typeDocument, codeDocument, dateDocument, idClient);
                lstError.Add(newEr);
                return;
            }
            else
            {
                // doc is used only here; a new group builds its own document from the same
                // arguments.
                lstE.lstDocument.Add(doc);
            }
        }

        public int countErr()
        {

            // Counts document types, not documents, so three errors of one type return 1.
            return (this.lstError != null) ? this.lstError.Count(): 0;
        }

        public void makeHTML()
        {
            // The old report is deleted even when there is nothing to write, so an empty list
            // leaves no HTML file.
            if (File.Exists(logHTML))
            { File.Delete(logHTML); }
            if (lstError == null)
            { return; }

            XmlSerializer xsr = new XmlSerializer(typeof(List<ClsError>));
            var mStream = new MemoryStream();
            var writer = XmlWriter.Create(mStream);

            xsr.Serialize(writer, lstError);
            writer.Close();

            //Reset the stream
            mStream.Seek(0, SeekOrigin.Begin);


            var transform = new XslCompiledTransform();
            // Same settings as the event log: the document() function is off and scripts are
            // allowed.
            XsltSettings stl = new XsltSettings(false, true);

            if (logXSL.Equals(""))
            { 
                XmlReader readerXSL = System.Xml.XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(QuariTra.Properties.Resources.XSLErrorLogFile)));
                transform.Load(readerXSL, stl, new XmlUrlResolver());
                readerXSL.Close();
            }
            else
            { transform.Load(logXSL, stl, new XmlUrlResolver()); }
            
            // The stream was rewound after serialization, so the transform reads the XML from its
            // start.
            XmlReader reader = XmlReader.Create(mStream);
            XmlWriter writerHTML = XmlWriter.Create(logHTML);
            try { transform.Transform(reader, writerHTML); }
            finally
            {
                reader.Close();
                writerHTML.Close();
            }

            // Reached only after a successful transform, so the next makeHTML reports only new
            // errors; if the transform throws, the list is kept.
            lstError = null;
        }
    }

}
