using System;
using System.IO;
using System.Text;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Parameters;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;
using Sage.Ssdp.Security.Client.Properties;

namespace Sage.Ssdp.Security.Client{
	
	[System.Runtime.InteropServices.ComVisible(false)] 
	public class SignedZip : SignedFile{
		
		public SignedZip(ZipFile zf) : this(zf,null){
		}
		
		public SignedZip(ZipFile zf, string sig){
			if(App.Default.enableLogging) Logger.EnableLogger();
			if(zf == null) throw new Exception("The zip file must not be null");
			Logger.Info("Constructor called with "+zf.Name);
			if(!File.Exists(zf.Name)) throw new FileNotFoundException("No such file: "+zf.Name);
			zipFile = zf;
			principalsSig = sig;
			keyStore = new X509Store(StoreName.Root,StoreLocation.LocalMachine);
			keyStore.Open(OpenFlags.ReadOnly);
		}
		
		public FileStream GetFile(){
			return GetFile(DefaultChainValidationAttempts, DefaultChainValidationDelay);
		}
		
		/// <summary>
		/// Before returning the file, we make sure the file belongs to an update. The
		/// file is only returned after the signature block (*.DSA), signature file (*.SF)
		/// and the manifest file (MANIFEST.MF) have been validated.
		/// </summary>
		public FileStream GetFile(int chainValidationAttempts, TimeSpan chainValidationDelay){
			Logger.Info("getFile start");
			bool hasValidMF = false;
			bool hasValidSigFile = false;
			bool hasValidSigBlock = false;
			string fileName = null;
			FileStream retFile = null;
			
			foreach(ZipEntry ze in zipFile){
				string zeName = ze.Name;
				Logger.Info("ZE: "+zeName);
				
				// The file is a manifest
				if(ze.Name.Equals(META_INF + "/" + MANIFEST)){
					hasValidMF = ReadManifest(ze);
				}
				// The file is a signature block file
				else if(zeName.StartsWith(META_INF) && zeName.EndsWith(DSA_EXTENSION)){
					hasValidSigBlock = ReadSignatureBlock(ze);
				}
				// The file is a signature file
				else if(zeName.StartsWith(META_INF) && zeName.EndsWith(SIG_FILE_EXTENSION)){
					hasValidSigFile = ReadSignatureFile(ze);
				}
				// The file is the actual file being updated
				else if(retFile == null && !zeName.StartsWith(META_INF)){
					retFile = (FileStream) ReadFile(ze);
					fileName = ze.Name;
				}
			}
			
			// Have all the pieces been addressed?
			if(!hasValidMF || !hasValidSigFile || !hasValidSigBlock || retFile == null) {
				if(!hasValidMF) {if(retFile != null) retFile.Close(); throw new System.Security.SecurityException("Invalid file - manifest file not ok");}
				if(!hasValidSigFile) {if(retFile != null) retFile.Close(); throw new System.Security.SecurityException("Invalid file - signature file not ok");}
				if(!hasValidSigBlock) {if(retFile != null) retFile.Close(); throw new System.Security.SecurityException("Invalid file - signature block not ok");}
				if (retFile == null) {throw new System.Security.SecurityException("Invalid file - update file missing");}
			}	
				
			// Make sure that the manifest is valid with regards to its signature
			if(manifestDigest == null || sigMfDigest == null || !manifestDigest.Equals(sigMfDigest)) {
				retFile.Close();
				throw new System.Security.SecurityException("Manifest file changed manifestDigest = "+manifestDigest+" sigMfDigest = "+sigMfDigest);
			}
			if(manifestMainDigest == null || sigMfMainDigest == null || !manifestMainDigest.Equals(sigMfMainDigest)) {
				retFile.Close();
				throw new System.Security.SecurityException("Manifest file changed manifestMainDigest = "+manifestMainDigest+" sigMfMainigest = "+sigMfMainDigest);
			}
		
			// Make sure that the one update file matches what is in the manifest
			try{VerifyManifest(fileName);} catch (System.Security.SecurityException e){retFile.Close();throw e;}
			Logger.Info("getFile manifest ok");		

			// Make sure that the signature block and the signature file match
			if(sigBlock == null || sigFileBytes == null) {
				throw new System.Security.SecurityException("Missing signature block");
			}
			MemoryStream msSigBlock = new MemoryStream();
			msSigBlock.Position = 0;
			
			try{
				sigBlock.SignedContent.Write(msSigBlock);
			}catch(CmsException e){
				retFile.Close();
				throw new System.Security.SecurityException("Failed to access signature block",e);
			}
			
			byte[] sigBlockBytes = msSigBlock.ToArray();
			if (!EncodingHelper.ArraysEqual(sigFileBytes, sigBlockBytes)) {
				retFile.Close();
				throw new System.Security.SecurityException("Invalid signature block");
			}	
			Logger.Info("getFile signature block ok");		
			
			
			// Now looop through signers and certificates making sure one 
			// signer and certificate matches and is valid
			try{
				IX509Store details = sigBlock.GetCertificates("Collection");
				X509CertStoreSelector signer = new X509CertStoreSelector();

				SignerInformationStore s=sigBlock.GetSignerInfos();
				ArrayList signers = (ArrayList)s.GetSigners();
				bool hasCheckedCert = false;
				
				foreach(SignerInformation signerInfo in signers){
					Logger.Info("getFile signer: "+signerInfo.SignerID);
					signer.Issuer  = signerInfo.SignerID.Issuer;
					signer.SerialNumber = signerInfo.SignerID.SerialNumber;
					
					ICollection detailsMatched = details.GetMatches(signer);
					foreach(X509Certificate cert in detailsMatched){
						Logger.Info("getFile checking cert "+cert.ToString());
						if (!signerInfo.Verify(cert)){
							throw new System.Security.SecurityException ("Verify failed for "+cert.SubjectDN.ToString());
						}
						cert.CheckValidity();
						Logger.Info("check validity of expiration: "+cert.NotAfter);
						Logger.Info("check validity of effective Date: "+cert.NotBefore);
						if(!cert.IsValidNow){
							throw new System.Security.SecurityException("certificates dates not valid "+cert.NotBefore+" "+cert.NotAfter);
						}
						if(!isAllowedCert(cert)){
							throw new System.Security.SecurityException("Not a Sage certificate "+cert.IssuerDN);
						}

						bool isTrusted = false;
						for (int retry = 0; retry < chainValidationAttempts; retry++)
						{
							// Use the error log level if this is the last retry
							isTrusted = IsTrustedCert(cert, retry >= chainValidationAttempts - 1);
							if (isTrusted)
								break;
							System.Threading.Thread.Sleep(chainValidationDelay);
						}
						if (!isTrusted)
						{
							throw new System.Security.SecurityException("Untrusted or invalid certificate.");
						}
						hasCheckedCert = true;
					}
				}
				if(!hasCheckedCert){
					throw new System.Security.SecurityException("No signer certificate in the signature block");
				}
			}catch(System.Security.SecurityException se){
				retFile.Close();
				throw se;
			}catch(Exception e2){
				retFile.Close();
				throw new System.Security.SecurityException("Failed to access certificates -"+e2.Message,e2);
			}	
			
			// At this point, everything checks out, so write the file out and return it to the caller
			FileStream verifiedFile = null;
			try{
				verifiedFile = File.Create(outputFile);
				retFile.Position = 0;
				retFile.CopyTo(verifiedFile);
			}catch(Exception){
				if(verifiedFile != null) verifiedFile.Close();
				throw;
			}finally{
				retFile.Close();
			}
			verifiedFile.Position = 0;
			return verifiedFile;
		}
		
		public String GetFileName(){
			String fileName = null;
			foreach(ZipEntry ze in zipFile){
				if(ze.Name.StartsWith(META_INF)) continue;
				fileName = ze.Name;
				break;
			}
			Logger.Info("getFileName returning "+fileName);
			return fileName;
		}
		
		public void SetOutputDirectory(string dir){
			if(!Directory.Exists(dir)) throw new FileNotFoundException("Directory does not exist: "+Path.GetFullPath(dir));
			Logger.Info("setOutputDirectory dir = "+Path.GetFullPath(dir));
			outputDir = dir;
		}
		
		public void SetKeyStore(X509Store ks){
			keyStore.Close();
			Logger.Info("Keystore set");
			keyStore = ks;
		}
		
		public void SetPrincipalsSignature(string sig){
			principalsSig = sig;
		}
		
		private bool IsTrustedCert(X509Certificate certificate, bool errorLogLevel)
		{
			X509ChainPolicy policy = new X509ChainPolicy();
			policy.RevocationMode = X509RevocationMode.Offline;
			policy.VerificationFlags = X509VerificationFlags.IgnoreEndRevocationUnknown |
			                                                  X509VerificationFlags.IgnoreCtlSignerRevocationUnknown |
			                                                  X509VerificationFlags.IgnoreCertificateAuthorityRevocationUnknown |
			                                                  X509VerificationFlags.IgnoreRootRevocationUnknown;

			X509Chain x509Chain = new X509Chain(true);
			x509Chain.ChainPolicy = policy;
			X509Certificate2 x509Cert = new X509Certificate2(certificate.GetEncoded());
			bool valid = x509Chain.Build(x509Cert);

			StringBuilder builder = new StringBuilder();
			builder.AppendFormat("Update certificate {0}.\n\n", valid ? "valid" : "invalid");

			builder.AppendLine("Chain Information");
			builder.AppendFormat("Chain revocation flag: {0}\n", x509Chain.ChainPolicy.RevocationFlag);
			builder.AppendFormat("Chain revocation mode: {0}\n", x509Chain.ChainPolicy.RevocationMode);
			builder.AppendFormat("Chain verification flag: {0}\n", x509Chain.ChainPolicy.VerificationFlags);
			builder.AppendFormat("Chain verification time: {0}\n", x509Chain.ChainPolicy.VerificationTime);
			builder.AppendFormat("Chain status length: {0}\n", x509Chain.ChainStatus.Length);
			builder.AppendFormat("Chain application policy count: {0}\n", x509Chain.ChainPolicy.ApplicationPolicy.Count);
			builder.AppendFormat("Chain certificate policy count: {0} {1}\n", x509Chain.ChainPolicy.CertificatePolicy.Count, Environment.NewLine);

			builder.AppendLine("Chain Element Information");
			builder.AppendFormat("Number of chain elements: {0}\n", x509Chain.ChainElements.Count);
			builder.AppendFormat("Chain elements synchronized? {0} {1}\n", x509Chain.ChainElements.IsSynchronized, Environment.NewLine);

			foreach (X509ChainElement x509ChainElement in x509Chain.ChainElements)
			{
				builder.AppendFormat("Element issuer name: {0}\n", x509ChainElement.Certificate.Issuer);
				builder.AppendFormat("Element certificate valid until: {0}\n", x509ChainElement.Certificate.NotAfter);
				builder.AppendFormat("Element certificate is valid: {0}\n", x509ChainElement.Certificate.Verify());
				builder.AppendFormat("Element error status length: {0}\n", x509ChainElement.ChainElementStatus.Length);
				builder.AppendFormat("Element information: {0}\n", x509ChainElement.Information);
				builder.AppendFormat("Number of element extensions: {0}{1}\n", x509ChainElement.Certificate.Extensions.Count, Environment.NewLine);

				if (x509Chain.ChainStatus.Length > 1)
				{
					for (int index = 0; index < x509ChainElement.ChainElementStatus.Length; index++)
					{
						builder.AppendLine(x509ChainElement.ChainElementStatus[index].Status.ToString());
						builder.AppendLine(x509ChainElement.ChainElementStatus[index].StatusInformation);
					}
				}
			}

			if (valid)
			{
				Logger.Info(builder.ToString());
			}
			else
			{
				if (errorLogLevel)
					Logger.Error(builder.ToString());
				else
					Logger.Info(builder.ToString());
			}
			
			return valid;
		}
		
		public long Length(){
			return zipFile.Size;
		}
		
		//-----------------------------------------------------------
		//-----------------------------------------------------------
		
		private bool isAllowedCert(X509Certificate cert){
			Logger.Info("isSageCert start "+cert.ToString());
			String certDN = cert.SubjectDN.ToString();
			String certCleanDN = certDN;
			
			// reverse the order of the DN components
			String[] splitDN = certCleanDN.Split(divider);
			String signStr = "";
			for(int i=splitDN.Length-1; i > -1; i--){
				if(i > 0) signStr += splitDN[i]+",";
				else signStr += splitDN[i];
			}

			// now that the DN is good, we can get the Sage public key
			BufferedAsymmetricBlockCipher pkEncrypt = new BufferedAsymmetricBlockCipher(new RsaEngine());
			RsaKeyParameters pubKey = new RsaKeyParameters(false, princCertModulus, princCertPubExp);
			pkEncrypt.Init(false,pubKey);
			
			// get the DN
			byte[] principalsDN = EncodingHelper.StrToByteArray(signStr);

			// we have to hash if the principal > BLOCKSIZE
			if(principalsDN.Length > BLOCKSIZE){
				Logger.Info("principal too long "+signStr);
				SHA1CryptoServiceProvider md = new SHA1CryptoServiceProvider();
				signStr = EncodingHelper.Encode(md.ComputeHash(principalsDN));
				principalsDN = EncodingHelper.StrToByteArray(signStr);
				Logger.Info("post SHA1 "+signStr);
			}
			
			//decrypt Dist. signature
			byte[] princSigBytes = EncodingHelper.Decode(principalsSig);
			pkEncrypt.ProcessBytes(princSigBytes,0,princSigBytes.Length);
			byte[] decryptedPrincSig = pkEncrypt.DoFinal();
			
			return EncodingHelper.ArraysEqual(principalsDN, decryptedPrincSig);
		}
		
		/**
		* Checks a certificate against those in the supplied keystore.
		*/
		private bool IsTrustedCA(X509Certificate caCert){
			RsaKeyParameters keyToMatch = null;
			X509Certificate2Collection trustedCerts = null;
			RSACryptoServiceProvider rsaCsp = null;
			RSAParameters rsaParams;
			BigInteger dotNetModulus, dotNetExponent;
			byte[] dnMod = null;
			byte[] dnExp = null;
			
			bool isTrusted = false;
			int oneInt = 1;
			
			Logger.Info("isTrustedCA start "+caCert.ToString());
			// get the raw key from the incoming cert
			keyToMatch = (RsaKeyParameters)caCert.GetPublicKey();
			
			trustedCerts = keyStore.Certificates;
			foreach(X509Certificate2 cert in trustedCerts){
				if(cert.Verify()){
					Logger.Info("isTrustedCA got CA cert "+cert.ToString());
					// get the key in the keystore
					rsaCsp = cert.PublicKey.Key as RSACryptoServiceProvider;
					if(rsaCsp != null){
						rsaParams = rsaCsp.ExportParameters(false);
						dnExp = rsaParams.Exponent;
						dnMod = rsaParams.Modulus;
					}
					dotNetModulus = new BigInteger(oneInt, dnMod);
					dotNetExponent = new BigInteger(oneInt, dnExp);
					// if the keys match, they CA is trusted
					if(keyToMatch.Exponent.CompareTo(dotNetExponent) == 0 && keyToMatch.Modulus.CompareTo(dotNetModulus) == 0){
						isTrusted = true;
						break;
					}
				}//if cert.verify
			}//foreach
			Logger.Info("isTrustedCA returning "+isTrusted);
			return isTrusted;
		}

		/**
		* Checks a manifest entry in the signature file against
		* a file in the zipped update.
		*/
		private void VerifyManifest(string fileName){
			if(!inFileToDigest.ContainsKey(fileName))
				throw new System.Security.SecurityException("Missing inFileToDigest - Manifest incorrect file = "+fileName);
			if(!manFileToDigest.ContainsKey(fileName))
				throw new System.Security.SecurityException("Missing manFileToDigest - Manifest incorrect file = "+fileName);
				
			string inDigest = inFileToDigest[fileName];
			string mfDigest = manFileToDigest[fileName];
			
			if(inDigest == null || mfDigest == null || !inDigest.Equals(mfDigest)){
				throw new System.Security.SecurityException("Manifest incorrect file = "+fileName+", inDigest = "+inDigest+" mfDigest = "+mfDigest);
			}
		}
		
		/**
		* Reads a file in the update zip file into a temporary
		* file, deleted on close, and returns that file's stream,
		* while building the digest for that file.
		*/
		private Stream ReadFile(ZipEntry ze){
			Logger.Info("readFile "+ze.Name);
			InflaterInputStream iis = (InflaterInputStream) zipFile.GetInputStream(ze);
			FileStream fos = null;

			// build up the file's SHA1 digest
			SHA1 md = new SHA1Managed();
			
			try{
				if(outputDir != null){
					outputFile = ResolveEntryPath(outputDir, ze.Name);
				}else{
					outputFile = ResolveEntryPath(Directory.GetParent(zipFile.Name).FullName, ze.Name);
				}
				fos = new FileStream(Path.GetTempFileName(), FileMode.Create, FileAccess.ReadWrite, FileShare.None, BUFFERSIZE, FileOptions.DeleteOnClose);
				byte[] bytes = new byte[BUFFERSIZE];
				int count;
				while ((count = iis.Read(bytes, 0, BUFFERSIZE)) > 0){
					fos.Write(bytes,0,count); // write it locally
					md.TransformBlock(bytes, 0, count, bytes, 0);
				}
				md.TransformFinalBlock(Encoding.UTF8.GetBytes(string.Empty), 0, 0);
				inFileToDigest[ze.Name] = Convert.ToBase64String(md.Hash);
			}catch(Exception e){
				if(fos != null) fos.Close();
				throw new System.Security.SecurityException("Failed to read file:" +e.Message, e);
			}
			finally{
				if(iis != null){
					iis.Close();
				}
			}
			return fos;
		}
		
		/**
		* Builds the full path of a zip entry below the given directory and
		* makes sure it does not resolve to a location outside of it.
		*/
		private static string ResolveEntryPath(string baseDir, string entryName){
			string basePath = Path.GetFullPath(baseDir);
			if(!basePath.EndsWith(Path.DirectorySeparatorChar.ToString())) basePath += Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(basePath + entryName);
			if(!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
				throw new System.Security.SecurityException("Invalid file name: "+entryName);
			return fullPath;
		}
		
		/** 
		* Reads the manifest file entry in the update zip file and builds
		* the digests of the manifest and of its main section.
		*/ 
		private bool ReadManifest(ZipEntry ze){
			Logger.Info("Reading the manifest: "+ze.Name);
			SHA1 md = new SHA1Managed();
			SHA1 mainAttMD = new SHA1Managed();
			manFileToDigest = new Dictionary<string,string>();
					
			// need to get the main section of the manifest file
			InflaterInputStream iis = (InflaterInputStream) zipFile.GetInputStream(ze);
			MemoryStream bais = new MemoryStream();
			
			byte[] bytes = new byte[4096];
			int count;
			try{
				while ((count = iis.Read(bytes, 0, bytes.Length)) > 0) {
					bais.Write(bytes,0,count);
				}
			}finally{
				iis.Close();
			}
				
			if(bais == null) throw new System.IO.FileNotFoundException("Failed to get input stream for manifest file");
			
			//skip what we just read
			bais.Position = 0;

			// read the manifest
			StreamReader br = new StreamReader(bais);
			string line = null;
			
			// we need to track the file stanzas and read from the MANIFEST 
			// which file is associated with which hash
			string fileName = null;
			string fileDigest = null;
			byte[] trailedLine = null;
			byte[] trailedMainLine = null;
			bool skip = false;
			try{
				while( (line = br.ReadLine()) != null){
					trailedLine = Encoding.UTF8.GetBytes(line+CRLF);
					md.TransformBlock(trailedLine,0,trailedLine.Length,trailedLine,0);
					if(!skip){
						// manifest main section contains an MD of itself so we need to
						// build the hash withthe headers except for itself
						trailedMainLine = Encoding.UTF8.GetBytes(line+CRLF);
						mainAttMD.TransformBlock(trailedMainLine,0,trailedMainLine.Length,trailedMainLine,0);
						if(line.Length == 0){
							skip = true;
						}
					}

					if(line.StartsWith(FILENAME_PREFIX)) {
						fileName = line.Substring(FILENAME_PREFIX.Length);
					}
					if(line.StartsWith(SHA1_DIGEST_PREFIX)) {
						fileDigest = line.Substring(SHA1_DIGEST_PREFIX.Length);
						manFileToDigest.Add(fileName,fileDigest);
						fileDigest = null;
						fileName = null;
					}
				}
			}catch(Exception e){
				throw new System.Security.SecurityException("Failed to read manifest",e);
			}finally{
				br.Close();
			}

			md.TransformFinalBlock(Encoding.UTF8.GetBytes(""),0,0);
			mainAttMD.TransformFinalBlock(Encoding.UTF8.GetBytes(""),0,0);
			
			manifestDigest = Convert.ToBase64String(md.Hash);
			manifestMainDigest = Convert.ToBase64String(mainAttMD.Hash);
			
			return true; 
		}
		
		/** 
		* Reads the signature file entry in the update zip file and keeps
		* its contents and digests.
		*/ 
		private bool ReadSignatureFile(ZipEntry ze){
			Logger.Info("Reading the signature file: "+ze.Name);
			// we need to track the file stanzas and read from the signature file 
			// which file is associated with which hash
			sigFileToDigest = new Dictionary<string,string>();
			InflaterInputStream iis = (InflaterInputStream) zipFile.GetInputStream(ze);
			if(iis == null) throw new System.IO.FileNotFoundException("Failed to get input stream for signature file");
			// need to rewrite the sigfile so it can be compared with the
			// signed content from the signature block.  note the signature 
			// file does NOT contain the path like the signature block
			MemoryStream fos = new MemoryStream();
			StreamReader br = new StreamReader(iis);
			fos.Position = 0;
			string line = null;
			string fileName = null;
			string fileDigest = null;
			try{
				while( (line = br.ReadLine()) != null){
					string toWrite = line + CRLF;
					fos.Write(EncodingHelper.StrToByteArray(toWrite),0, toWrite.Length);
					if(line.StartsWith(SHA1_DIGEST_MANIFEST)) {
						sigMfDigest = line.Substring(SHA1_DIGEST_MANIFEST.Length);
					}
					if(line.StartsWith(SHA1_DIGEST_MANIFEST_MAIN_ATTS)) {
						sigMfMainDigest = line.Substring(SHA1_DIGEST_MANIFEST_MAIN_ATTS.Length);
					}
					if(line.StartsWith(FILENAME_PREFIX)) {
						fileName = line.Substring(FILENAME_PREFIX.Length);
					}
					if(line.StartsWith(SHA1_DIGEST_PREFIX)) {
						fileDigest = line.Substring(SHA1_DIGEST_PREFIX.Length);
						sigFileToDigest.Add(fileName,fileDigest);
						fileDigest = null;
						fileName = null;
					}
				}
			}catch(Exception e){
				throw new System.Security.SecurityException("Invalid signature file", e);
			}finally{
				br.Close();
			}
			fos.Position = 0;
			sigFileBytes = fos.ToArray();
			return true;
		}
		
		/** 
		* Reads the signature block entry in the update zip file and parses
		* it as signed data.
		*/ 
		private bool ReadSignatureBlock(ZipEntry ze){
			Logger.Info("Reading the signature block: "+ze.Name);

			InflaterInputStream iis = (InflaterInputStream) zipFile.GetInputStream(ze);
			MemoryStream fos = new MemoryStream();
			if(iis == null) throw new System.IO.FileNotFoundException("Failed to get input stream for signature file");
			
			byte[] bytes = new byte[1024];

			int count;
			while ((count = iis.Read(bytes, 0, bytes.Length)) > 0) {
				fos.Write(bytes,0,count);
			}
				
			// close the stream
			iis.Close();
			
			try{
				fos.Position = 0;
				sigBlock = new CmsSignedData(fos);
			}catch(Exception e){
				throw new System.Security.SecurityException("Invalid signature block",e); 
			}finally{
				fos.Close();
			}
			return true;
		}
				
		byte[] sigFileBytes = null;       // byte array for the signature file
		
		static BigInteger princCertModulus = new BigInteger("99443240988417157310430502518936377037895825469015096289230098898996841069150956092645529818219128424869201317164285522734294937863643140420041680201496114012823166739993355861209284642480838759976223595683065874106106668326931279062216467972454431523795486896886943178256538412605886079936261638765830431691");
		static BigInteger princCertPubExp = new BigInteger("65537");
		
		private char[] divider = {','};
    
		private ZipFile zipFile = null;
		private X509Store keyStore = null;
		private string outputDir = null;
		private string outputFile = null;
		private Dictionary<string,string> inFileToDigest = new Dictionary<string,string>();
		private Dictionary<string,string> manFileToDigest = null;
		private Dictionary<string,string> sigFileToDigest = null;
		private string manifestDigest = null;
		private string manifestMainDigest = null;
		private string sigMfDigest = null;
		private string sigMfMainDigest = null;
		private Org.BouncyCastle.Cms.CmsSignedData sigBlock = null;
		
		private Logger Logger = new Logger();
		private string principalsSig = null;

		private static string META_INF = "META-INF";
		private static string MANIFEST = "MANIFEST.MF";
		private static string SHA1_DIGEST_PREFIX = "SHA1-Digest: ";
		private static string SHA1_DIGEST_MANIFEST = "SHA1-Digest-Manifest: ";
		private static string SHA1_DIGEST_MANIFEST_MAIN_ATTS = "SHA1-Digest-Manifest-Main-Attributes: ";
		private static string FILENAME_PREFIX = "Name: ";
		private static string CRLF = "\r\n";
		private static readonly TimeSpan DefaultChainValidationDelay = TimeSpan.FromSeconds(1); 
		private const int DefaultChainValidationAttempts = 3;
		private static int BLOCKSIZE = 127;
		private const int BUFFERSIZE = 8192;
		private static string DSA_EXTENSION = ".DSA";
		private static string SIG_FILE_EXTENSION = ".SF";
	
	}
	
}
