/*
 * Tests the archive, crypto, journal and error-log tools from the outside, through their files and
 * return values. Each test instance gets its own temporary folder, which Dispose deletes with
 * everything in it. Journal tests write events through one Log and read them back through a new
 * Log on the same file and key, so they check what was stored rather than what one instance holds
 * in memory.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Sage.PE.Tools.ToolArch;
using Sage.PE.Tools.ToolCr;
using Sage.PE.Tools.ToolLog;
using Xunit;

namespace Security.Tests
{
    public class ToolTests : IDisposable
    {
        /// <summary>
        /// NewLog uses this key for every Log, so each new instance can decrypt what an earlier one
        /// wrote.
        /// </summary>
        const string Key = "une clef de journal";
        readonly string Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        /// <summary>
        /// Two fixed timestamps one month apart, so date filters and formatted output have known
        /// values.
        /// </summary>
        readonly DateTime January = new DateTime(2026, 1, 10, 9, 30, 0);
        readonly DateTime February = new DateTime(2026, 2, 10, 9, 30, 0);

        public ToolTests()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        [Fact]
        public void CreateAsicsFromZipAddsTheArchiveInformation()
        {
            string zip = Path.Combine(Dir, "archive.zip");
            using (ZipArchive archive = new ZipArchive(File.Create(zip), ZipArchiveMode.Create))
            {
                archive.CreateEntry("a.txt");
                archive.CreateEntry("b/c.txt");
            }
            clsToolArch tool = new clsToolArch { RaisonSociale = "ACME", Logiciel = "Compta", Version = "2.1", DateDebut = January, DateFin = February, Auteur = "bob" };

            // The expected content has one tab-separated line for each property, then one Content
            // line for each entry, with the added info file listed last as Content_3. The dates
            // appear in DateTime's default string form.
            Assert.True(tool.CreateAsicsFromZip(zip));

            using (ZipArchive archive = ZipFile.OpenRead(zip))
            using (StreamReader reader = new StreamReader(archive.GetEntry("Info_Archive.txt").Open()))
            {
                Assert.Equal(new[] { "Noms\tValeurs", "Raison Sociale\tACME", "Logiciel\tCompta", "Version\t2.1",
                        "Date début archive\t" + January, "Date fin archive\t" + February, "Auteur\tbob",
                        "Content_1\ta.txt", "Content_2\tb/c.txt", "Content_3\tInfo_Archive.txt" },
                    reader.ReadToEnd().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries));
            }

            string text = Path.Combine(Dir, "archive.txt");
            File.WriteAllText(text, "pas une archive");
            // A file that is not a zip makes the call return false and is left unchanged.
            Assert.False(tool.CreateAsicsFromZip(text));
            Assert.Equal("pas une archive", File.ReadAllText(text));
        }

        [Fact]
        public void KeyedHashIsTheHmacSha256OfTheText()
        {
            // HKW is set to the same key as the explicit argument, so HGet must produce the same
            // bytes as HGetK.
            clsToolCr cr = new clsToolCr { HKW = "0123456789abcdef" };
            byte[] hash = cr.HGetK("0123456789abcdef", "texte");

            Assert.Equal(new HMACSHA256(Encoding.ASCII.GetBytes("0123456789abcdef")).ComputeHash(Encoding.ASCII.GetBytes("texte")), hash);
            Assert.Equal(hash, cr.HGet("texte"));
            Assert.Equal(hash, cr.HFrStr(cr.HToStr(hash)));
            Assert.True(cr.HComp(hash, cr.HGet("texte")));
            Assert.False(cr.HComp(hash, cr.HGet("autre texte")));
            // The test expects VGet to report EVH.firstH after these calls.
            Assert.Equal(EVH.firstH, cr.VGet());
            // A 15-character key is rejected while 16 characters are accepted, and empty text
            // throws ArgumentNullException.
            Assert.Throws<ArgumentOutOfRangeException>(() => cr.HGetK("0123456789abcde", "texte"));
            Assert.Throws<ArgumentNullException>(() => cr.HGetK("0123456789abcdef", ""));
        }

        [Fact]
        public void EncryptionRoundTripsWithTheKeyOnly()
        {
            clsToolCr cr = new clsToolCr { CrKW = "mot de passe" };
            byte[] encrypted = cr.StrToBy("texte secret");

            Assert.Equal("texte secret", cr.StrFrBy(encrypted));
            // A fresh instance with no CrKW set decrypts with the key alone, so it needs no state
            // from the instance that encrypted.
            Assert.Equal("texte secret", new clsToolCr().StrFrByK(encrypted, "mot de passe"));
            Assert.Equal("texte secret", cr.StrFrByK(cr.StrToByK("texte secret", "autre mot de passe"), "autre mot de passe"));
            // Encrypting and decrypting with another explicit key left CrKW unchanged.
            Assert.Equal("texte secret", cr.StrFrBy(encrypted));
            string wrong = null;
            // A wrong key may throw or may return other text, and the test accepts both outcomes.
            try
            {
                wrong = cr.StrFrByK(encrypted, "mauvais mot de passe");
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual("texte secret", wrong);
            // An 8-character key is too short for StrToByK.
            Assert.Throws<ArgumentOutOfRangeException>(() => cr.StrToByK("texte secret", "12345678"));
        }

        Log NewLog()
        {
            return new Log { logFile = Path.Combine(Dir, "journal.json"), logKey = Key, logHTML = Path.Combine(Dir, "journal.html") };
        }

        Log LogOfThreeEvents()
        {
            Log log = NewLog();
            log.AddEvent(January, "alice", "Info", "ouverture", "2.1");
            log.AddEvent(February, "bob", "Erreur", "échec de la sauvegarde");
            log.Add(new ClsEvent(February.AddDays(20), "carol", "Info", "clôture"));
            // Returns a new Log instead of the writer, so callers see only the events that reached
            // the file.
            return NewLog();
        }

        [Fact]
        public void JournalIsEncryptedAndFiltered()
        {
            Log log = LogOfThreeEvents();
            string stored = Encoding.UTF8.GetString(File.ReadAllBytes(log.logFile));
            Assert.DoesNotContain("alice", stored);
            Assert.DoesNotContain("ouverture", stored);

            Assert.Equal(3, log.countEvt());
            // Both bounds are inclusive: alice and bob fall in the range, while carol, twenty days
            // after the upper bound, is left out.
            Assert.Equal(2, log.filterDate(January, February));
            string[] types = { "Info" };
            // Filters stack. Inside the date range only alice is Info, while after the reset both
            // alice and carol are.
            Assert.Equal(1, log.filterType(ref types));
            log.resetFilter();
            Assert.Equal(2, log.filterType(ref types));
            log.resetFilter();
            Assert.Equal(3, log.countEvt());
            log.AddEvent(February, "dave", "Info", "ajout");
            Assert.Equal(4, log.countEvt());

            // Appending the first 20 bytes again leaves an incomplete trailing record, which
            // reading must ignore, so the count stays 4.
            byte[] interrupted = File.ReadAllBytes(log.logFile).Take(20).ToArray();
            using (FileStream file = new FileStream(log.logFile, FileMode.Append)) file.Write(interrupted, 0, interrupted.Length);
            Assert.Equal(4, NewLog().countEvt());

            // Assert.Throws requires exactly Exception, not a subtype, when no logKey is set.
            Assert.Throws<Exception>(() => new Log { logFile = log.logFile }.AddEvent(January, "eve", "Info", "sans clef"));
        }

        [Fact]
        public void CleanDatasKeepsOnlyTheFilteredEvents()
        {
            Log log = LogOfThreeEvents();
            // The wrong key makes CleanDatas fail, and the next line checks the file kept all
            // three events.
            Assert.ThrowsAny<Exception>(() => new Log { logFile = log.logFile, logKey = "une autre clef" }.CleanDatas());
            Assert.Equal(3, NewLog().countEvt());
            string[] types = { "Erreur" };
            log.filterType(ref types);

            // With only Erreur selected, CleanDatas rewrites the file with bob's event alone.
            log.CleanDatas();

            Log after = NewLog();
            Assert.Equal(1, after.countEvt());
            after.makeHTML();
            string html = File.ReadAllText(after.logHTML);
            Assert.Contains("échec de la sauvegarde", html);
            Assert.DoesNotContain("ouverture", html);
        }

        [Fact]
        public void MakeHtmlWritesEachEventWithTheBuiltInOrTheGivenStylesheet()
        {
            Log log = LogOfThreeEvents();
            log.makeHTML();
            string html = File.ReadAllText(log.logHTML);
            // The built-in layout writes one row per event: timestamp as yyyy-MM-dd HH:mm:ss,
            // user, the machine name, type, message and version.
            Assert.Contains("<td>2026-01-10 09:30:00</td><td>alice</td><td>" + Environment.MachineName + "</td><td>Info</td><td>ouverture</td><td>2.1</td>", html);
            Assert.Contains("<td>bob</td>", html);
            Assert.Contains("<td>carol</td>", html);

            // When logXSL is set, makeHTML uses that stylesheet; this one counts the ClsEvent
            // elements under the root.
            log.logXSL = Path.Combine(Dir, "count.xsl");
            File.WriteAllText(log.logXSL, "<xsl:stylesheet version=\"1.0\" xmlns:xsl=\"http://www.w3.org/1999/XSL/Transform\">"
                + "<xsl:template match=\"/\"><p><xsl:value-of select=\"count(*/ClsEvent)\"/> évènements</p></xsl:template></xsl:stylesheet>");
            log.makeHTML();
            Assert.Contains("<p>3 évènements</p>", File.ReadAllText(log.logHTML));
        }

        [Fact]
        public void ErrorLogGroupsTheDocumentsByType()
        {
            ToolErrorLog errors = new ToolErrorLog { logHTML = Path.Combine(Dir, "erreurs.html") };
            errors.AddError("Facture", "F001", January, "C1");
            errors.AddError("Avoir", "A001", January, "C2");
            errors.AddError("Facture", "F002", February, "C3");
            // Three errors of two types give a count of 2.
            Assert.Equal(2, errors.countErr());

            errors.makeHTML();

            string html = File.ReadAllText(errors.logHTML);
            // Each type gets a header row spanning the four columns, followed by its errors in the
            // order they were added. Types appear in order of their first error, so Facture comes
            // before Avoir.
            Assert.Contains("<th colspan=\"4\">Facture</th></tr><tr><td>Facture</td><td>F001</td><td>2026-01-10 09:30:00</td><td>C1</td></tr>"
                + "<tr><td>Facture</td><td>F002</td><td>2026-02-10 09:30:00</td><td>C3</td></tr><tr><th colspan=\"4\">Avoir</th>", html);
        }
    }
}
