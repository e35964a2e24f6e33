/*
 * Keeps an encrypted, append-only event journal and renders it as HTML. Log.Add serializes each
 * ClsEvent to JSON, encrypts it with the key from logKey, and appends the ciphertext plus a
 * comma-CRLF separator to logFile. initListEvents reads the journal back: it decrypts every block,
 * deserializes the joined JSON array into lstEvents, and copies it into lstFilteredEvents. The
 * filter, count, makeHTML and CleanDatas methods all work on that filtered copy. Adding an event
 * or changing logFile or logKey discards the cached list, so the next read reloads from disk.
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
    public interface ILog
    {
        String logHTML { get; set; }
        String logXSL { get; set; }
        String logFile { get; set; }
        String logKey { get; set; }

        void Add(ClsEvent evt);
        void AddEvent(DateTime date, String user, String type, String comment, string version = "");
        void makeHTML();
        int filterDate(DateTime beginDate, DateTime endDate);
        /// <summary>
        /// The array is marshalled as a SAFEARRAY of BSTR for COM callers.
        /// </summary>
        int filterType([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] ref string[] typeEvt);
        void resetFilter();
        int countEvt();
        void CleanDatas();
    }
   
    /// <summary>
    /// Every field is a DataMember, so the JSON written to the journal holds all seven fields,
    /// including machine.
    /// </summary>
    [DataContract]
    public  class ClsEvent
    {
        [DataMember]
        public DateTime dateEvt;
        [DataMember]
        public string user;
        [DataMember]
        public string machine;
        [DataMember]
        public string comment;
        [DataMember]
        public string typeEvt;
        [DataMember]
        public object obj;

        [DataMember]
        public string version;


        public ClsEvent()
        {
            dateEvt = DateTime.Now;
            user = "";
            typeEvt = "";
            comment = "";
            machine = Environment.MachineName;
            version = "";
        }
        /// <summary>
        /// The machine name is taken from the computer building the event, not from an argument.
        /// </summary>
        public ClsEvent(DateTime date, string user, string type= "", string comment = "", string version = "")
        {
            this.dateEvt = date;
            this.user = user;
            this.comment = comment;
            this.typeEvt = type;
            this.machine = Environment.MachineName;
            obj = null;
            this.version = version;
        }
    }

    public class Events : List<ClsEvent>
    {
        /// <summary>
        /// Removes all events which has not the type as argument 
        /// </summary>
        /// <param name="typeEvt">string[]</param>
        public void FilterTypeEvt(string[] typeEvt = null)
        {
            List<ClsEvent> newLst = new List<ClsEvent>();
            foreach (var item in typeEvt)
            {
                foreach (var y in this.Where(y=> y.typeEvt.Equals(item)))
                {
                    newLst.Add(y);

                }
            }
            this.Clear();
            this.AddRange(newLst);
        }
        /// <summary>
        /// Removes all events which have dateEvt not in the interval "beginDate" and "endDate"
        /// </summary>
        /// <param name="beginDate">DateTime</param>
        /// <param name="endDate">DateTime</param>
        public void FilterDateEvt(DateTime beginDate, DateTime endDate)
        {
            // Both bounds are inclusive, so an event dated exactly beginDate or endDate is kept.
            this.RemoveAll(x => x.dateEvt < beginDate);
            this.RemoveAll(x => x.dateEvt > endDate);
        }

        public void makeHTML(string logHTML,string logXSL)
        {
            try
            {
                // An empty list writes no file and leaves any existing HTML output in place.
                if (this.Count != 0)
                {
                    var transform = new XslCompiledTransform();
                    // These settings turn off the XSLT document() function and allow embedded
                    // script blocks.
                    XsltSettings stl = new XsltSettings(false, true);

                    if (logXSL.Equals(""))
                    { 
                        XmlReader readerXSL = System.Xml.XmlReader.Create(new MemoryStream(Encoding.UTF8.GetBytes(QuariTra.Properties.Resources.XSLLogFile)));
                        transform.Load(readerXSL, stl, new XmlUrlResolver());
                        readerXSL.Close();
                    }
                    else
                    { transform.Load(logXSL, stl, new XmlUrlResolver()); }


                    XmlSerializer serial = new XmlSerializer(typeof(Events));
                    var mStream = new MemoryStream();
                    var writer = XmlWriter.Create(mStream);
                    // Sorting happens in place, so the list stays in date order after the call.
                    this.Sort((ex, ey) => ex.dateEvt.CompareTo(ey.dateEvt));
                    serial.Serialize(writer, this);
                    writer.Close();


                    // Rewinds after serialization so the transform reads the XML from its start.
                    mStream.Seek(0, SeekOrigin.Begin);
                    XmlReader reader = XmlReader.Create(mStream);
                    XmlWriter writerHTML = XmlWriter.Create(logHTML);
                    try { transform.Transform(reader, writerHTML); }
                    finally
                    {
                        reader.Close();
                        writerHTML.Close();
                    }
                }
            }
            catch (DirectoryNotFoundException ex)
            {
                Console.WriteLine(ex.Message);
                // The original message goes only to the console; the rethrown exception carries
                // none.
                throw new DirectoryNotFoundException();
            }
            catch (Exception)
            {
                throw;
            }
        }
    }
    [ClassInterface(ClassInterfaceType.None)]
    public class Log : ILog
    {
        private Events lstEvents;
        private Events lstFilteredEvents;
        private String journalHTML;
        private String journalXSL;
        private String journalJSON;
        private String journalKey;

        /// <summary>
        /// Holds the key derived from logKey. logKey must be set before Add, because StrToBy throws
        /// while no key has been derived.
        /// </summary>
        private clsToolCr cToolCr = new clsToolCr();
        private String separator = ",\r\n";
        /// <summary>
        /// Byte form of the three-byte separator written after each encrypted block;
        /// getEventsFromLog splits the file on these same bytes.
        /// </summary>
        private byte[] encEnd = Encoding.UTF8.GetBytes(",\r\n");

        public Log()
        {
            

        }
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
                // A new path invalidates the cached events, so the next read loads the other file.
                if (journalJSON != value) { lstEvents = null; }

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
                if (journalKey != value) { lstEvents = null; }

                journalKey = value;
                // This also derives the encryption key, which throws for values of 8 characters or
                // fewer.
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

        public void Add(ClsEvent Event)
        {
            SaveToLog(Event);
            // Clears the cache instead of appending to it, so the next query re-reads and decrypts
            // the whole file, including the new event.
            lstEvents = null;
        }
        public void AddEvent(DateTime date, String user, String type, String comment, string version="")
        {

            ClsEvent evt = new ClsEvent(date, user, type, comment, version);
            Add(evt);
        }

        public void makeHTML()
        {
            initListEvents();

            // After initListEvents this list exists, and it is empty when the file is missing, in
            // which case no HTML is written.
            if (lstFilteredEvents != null) lstFilteredEvents.makeHTML(logHTML, logXSL);

            // Dropping both lists discards earlier filters, so the next call starts again from the
            // full file.
            lstEvents = null;
            lstFilteredEvents = null;

        }

        public int filterDate(DateTime beginDate, DateTime endDate)
        {
            initListEvents();
            if (lstFilteredEvents != null)
            {
                // Filters accumulate on the current filtered list until resetFilter or a reload.
                // For example, filterType(["Err"]) followed by filterDate counts only Err events
                // inside the range.
                lstFilteredEvents.FilterDateEvt(beginDate, endDate);
                return (lstFilteredEvents.Count);
            }
            else { return 0; }



        }
        public int filterType([MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)] ref string[] typeEvt)
        {
            initListEvents();
            // A null array returns 0 and leaves the filtered list untouched.
            if (typeEvt != null)
            {
                lstFilteredEvents.FilterTypeEvt(typeEvt);
                return (lstFilteredEvents.Count);
            }
            else { return 0; }

        }

        public void resetFilter()
        {
            // Does nothing when nothing is loaded or the file was missing; the next initListEvents
            // builds an unfiltered copy in that case.
            if (lstEvents != null)
            {
                lstFilteredEvents.Clear();
                lstFilteredEvents.AddRange(lstEvents);
            }
        }

        public int countEvt()
        {
            initListEvents();
            return lstFilteredEvents.Count;
        }

        private void initListEvents()
        {
            // lstEvents acts as the cache flag: only when it is null is the file read again and
            // the filtered copy rebuilt from scratch. A missing file leaves it null, so each later
            // call checks the disk again.
            if (lstEvents == null)
            {
                lstEvents = getEventsFromLog();
                lstFilteredEvents = new Events();
                if (lstEvents != null)
                { lstFilteredEvents.AddRange(lstEvents); }
            }
        }

        private void SaveToLog(ClsEvent evt)
        {
            FileStream fs;
            try
            {
                // A stream is opened and closed for each event; the file is not held open between
                // calls.
                fs = OpenFileLog();
                SaveToFileLog(fs, evt);
                fs.Close();
            }
            catch (DirectoryNotFoundException ex)
            {
                Console.WriteLine(ex.Message);
                throw new DirectoryNotFoundException();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                // Other failures, including a missing key, surface as a generic Exception whose
                // message is in French, with the original text written only to the console.
                throw new Exception("Erreur lors de la sauvegarde de l'évènement");
            }
        }

        private FileStream OpenFileLog()
        {
            try
            {
                // Append mode creates a missing file but not a missing directory, which raises
                // DirectoryNotFoundException.
                return new FileStream(logFile, FileMode.Append, FileAccess.Write);
            }
            catch (DirectoryNotFoundException ex)
            {
                Console.WriteLine(ex.Message);
                throw new DirectoryNotFoundException();
            }
        }
        private void SaveToFileLog(FileStream fs, ClsEvent evt)
        {
            try
            {

                // Each event is encrypted as its own JSON object, so each block can be decrypted
                // independently.
                var encEvent = CrValue(GetJson(evt));

                fs.Write(encEvent, 0, encEvent.Length);
                // The separator is written as plain bytes after the ciphertext.
                fs.Write(encEnd, 0, encEnd.Length);
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                throw new Exception("Erreur lors de l'écriture dans le fichier journal");
            }
        }

        /// <summary>
        /// Rewrites the journal so it holds only the currently filtered events, re-encrypted with
        /// the current key. After filterDate for one month, for example, every event outside that
        /// month is removed from disk.
        /// </summary>
        public void CleanDatas()
        {
            initListEvents();

            // The events were already read into memory above, so deleting the file first loses
            // nothing that is kept. A missing file makes this a no-op, and OpenFileLog then
            // creates it.
            File.Delete(logFile);
            FileStream fs = OpenFileLog();
            if (lstFilteredEvents != null)
            {
                foreach (ClsEvent evt in lstFilteredEvents)
                {
                    SaveToFileLog(fs, evt);
                }
            }

            fs.Close();

            lstEvents = null;
            lstFilteredEvents = null;
            // Both lists are null at this point, so this does nothing; the next query reloads the
            // rewritten file.
            this.resetFilter();
        }

        private Events getEventsFromLog()
        {
            if (!File.Exists(logFile))
            {
                return null;
            }

            try
            {
                clsToolCr cCr = new clsToolCr();

                byte[] bStream = File.ReadAllBytes(logFile);

                byte[] sep = Encoding.UTF8.GetBytes(separator);
                String js = "";
                long tInit = 0;
                int i;
                // Each complete separator ends a ciphertext block that starts at tInit; the block
                // is decrypted with logKey and appended to the JSON text. For two events, js
                // becomes {...},\r\n{...} before it is wrapped as an array.
                for (i = 0; (i + 3) < bStream.Length; i++)
                {
                    // FindIndex jumps to the next comma byte at or after i; when that byte does
                    // not start a full separator, the loop's i++ moves past it.
                    i= Array.FindIndex(bStream, i, x => x.CompareTo(sep[0]) == 0);
                    // Stops when no comma remains or fewer than three bytes are left from i.
                    if (i < 0 || i + 3 > bStream.Length) { break; }

                if (bStream[i].CompareTo(sep[0]) == 0 && bStream[i + 1].CompareTo(sep[1]) == 0 && bStream[i + 2].CompareTo(sep[2]) == 0)
                { 
                    byte[] bsubStream= new byte[i - tInit];
                    Array.Copy(bStream, tInit, bsubStream, 0, i - tInit);

                    
                    // The next block starts just after the three separator bytes.
                    tInit = i + 3;
                    if (!js.Equals("")) { js = js + separator; }
                    // The decrypted objects are joined with the same comma-CRLF text, which is a
                    // valid separator between JSON array elements.
                    js = js + cCr.StrFrByK(bsubStream, logKey);
                }
                }

                // When no block was found, this yields [], which deserializes to an empty list.
                js = "[" + js + "]";


                MemoryStream mStream = new MemoryStream(Encoding.UTF8.GetBytes(js));
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(Events));
                Events res= (Events)serializer.ReadObject(mStream);
                mStream.Close();
                return res;
            }
            catch (Exception)
            {
                throw;
            }


        }

        private byte[] CrValue(String p_sTxt)
        {
            // Uses the shared instance whose key the logKey setter derived.
            return cToolCr.StrToBy(p_sTxt);
        }

        private String GetJson(ClsEvent p_evt)
        {
            var mStream = new MemoryStream();
            DataContractJsonSerializer serializer = new DataContractJsonSerializer(typeof(ClsEvent));
            serializer.WriteObject(mStream, p_evt);
            mStream.Position = 0;
            // DataContractJsonSerializer writes UTF-8, which the StreamReader's default encoding
            // reads back.
            StreamReader sr = new StreamReader(mStream);
            var res= sr.ReadToEnd();
            mStream.Close();
            sr.Close();
            return res;
        }





    }
}
