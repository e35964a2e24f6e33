/*
 * Adds a tab-separated description file named Info_Archive.txt to an existing zip archive. The
 * file starts with header rows for the company name, software, version, period dates and author
 * set on the instance. One Content_n row follows for each entry in the archive. CreateAsicsFromZip
 * delegates to CreateFileInfoArch and returns false only when the path does not end in .zip. The
 * properties are read while the file is written, so they must be set before the call.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Xml.Xsl;
using System.Runtime.InteropServices;
using System.IO.Compression;


namespace Sage.PE.Tools.ToolArch
{
    public interface IToolArch
    {
        string RaisonSociale{get;set;}
        string Logiciel{get;set;}
        string Version{get;set;}
        DateTime DateDebut{get;set;}
        DateTime DateFin{get;set;}
        string Auteur{get;set;}

        bool CreateAsicsFromZip(string p_PathArch);
    }

    [ClassInterface(ClassInterfaceType.None)]
    public class clsToolArch : IToolArch
    {

        #region Variables locales


        /// <summary>
        /// Separates the name column from the value column on each row of Info_Archive.txt.
        /// </summary>
        const string cTab = "\t"; // caractère de séparation TAB

        #endregion # Variables locales

        #region Constructeurs

        /// <summary>
        /// Both dates default to the moment of construction, so an unset period shows the same
        /// start and end.
        /// </summary>
        public clsToolArch(){
            RaisonSociale = "";
            Logiciel = "";
            Version = "";
            DateDebut = DateTime.Now;
            DateFin = DateTime.Now;
            Auteur = "";
        }

        #endregion # Constructeurs


        #region Propriétés

        public string RaisonSociale { get; set; }

        public string Logiciel { get; set; }

        public string Version { get; set; }
        
        public DateTime DateDebut { get; set; }

        public DateTime DateFin { get; set; }

        public string Auteur { get; set; }

        #endregion # Propriétés
        
        /// <summary>
        /// Création d'un fichier contenant les informations d'une archive
        /// </summary>
        /// <param name="p_PathArch">Ficher archive</param>
        /// <returns>true si succès</returns>
        public bool CreateAsicsFromZip(string p_PathArch)
        {
            bool l_Result = false;

            // Only the extension check yields false; I/O and zip errors propagate as exceptions
            // instead.
            if ( CreateFileInfoArch(p_PathArch) )
            {
                l_Result = true;
            }

           return l_Result;
        }


        #region Méthodes privées

        /// <summary>
        /// Crée le contenu du fichier nécessaire à la signature de l'archive
        /// </summary>
        /// <param name="p_PathFile">Fichier archive</param>
        /// <returns>True si succès, False sinon</returns>
        private bool CreateFileInfoArch(string p_PathFile)
        {
            // The comparison is exact and case-sensitive, so a path ending in .ZIP returns false
            // without the file being opened.
            if (Path.GetExtension(p_PathFile) == ".zip")
            {
                using (FileStream zipToOpen = new FileStream(p_PathFile, FileMode.Open))
                {
                    // Update mode is needed to add an entry to the existing archive; changes are
                    // written back when the archive is disposed.
                    using (ZipArchive zip = new ZipArchive(zipToOpen, ZipArchiveMode.Update))
                    {
                        // CreateEntry does not look for an existing entry of the same name, so a
                        // second call on the same archive adds a second Info_Archive.txt.
                        var header = zip.CreateEntry("Info_Archive.txt");
                        using (StreamWriter writer = new StreamWriter(header.Open()))
                        {
                            writer.WriteLine("Noms" + cTab + "Valeurs");
                            writer.WriteLine("Raison Sociale" + cTab + RaisonSociale);
                            writer.WriteLine("Logiciel" + cTab+ Logiciel);
                            writer.WriteLine("Version" + cTab+ Version);
                            // The dates use the current culture's default format, so the text
                            // differs between machines with different regional settings.
                            writer.WriteLine("Date début archive" + cTab + DateDebut.ToString());
                            writer.WriteLine("Date fin archive" + cTab + DateFin.ToString());
                            writer.WriteLine("Auteur" + cTab + Auteur);

                            int i = 1;
                            // In Update mode, Entries already includes the Info_Archive.txt entry
                            // just created. For an archive holding two files, the rows are
                            // Content_1 and Content_2 for those files and Content_3 for
                            // Info_Archive.txt.
                            foreach (var item in zip.Entries)
                            {
                                writer.WriteLine("Content_" + i + cTab +  item.FullName);
                                i++;
                            }
                        }
                    }
                }
                return true;
            }
            else
            {
                return false;
            }
        }
        #endregion // Méthodes privées
    }
}
