/*
 * A managed-only contract for a signed file. A certificate store is set, then the file is opened
 * as a stream, with an overload that takes a validation attempt count and delay.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace Sage.Ssdp.Security.Client
{
  [ComVisible(false)]
  public interface SignedFile
  {
    void SetKeyStore(X509Store ks);

    FileStream GetFile();

    FileStream GetFile(int chainValidationAttempts, TimeSpan chainValidationDelay);

    string GetFileName();

    void SetOutputDirectory(string dir);

    long Length();

    void SetPrincipalsSignature(string sig);
  }
}
