using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Serialization;

namespace Diagnostic_Tool
{
    /// <summary>
    /// Wraps one symmetric cipher whose key and IV are both derived from a password and salt, so
    /// the same password, salt, algorithm and key size always reproduce the same key and IV.
    /// </summary>
    public class Encryptor : IDisposable
    {
        private bool disposed = false;
        private SymmetricAlgorithm mobjCryptoService;
        private string algoString;
        private byte[] salt;

        /// <summary>
        /// Leaves every field null; no other member here guards against that, so an instance built
        /// this way must not be used to encrypt, decrypt or export.
        /// </summary>
        protected Encryptor()
        {
        }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="algorithm">Encryption Algorithm</param>
        /// <param name="keysize">Size of cryptographic key in bits</param>
        /// <param name="password">Password</param>
        /// <param name="passwordSalt">Salt value to apply to password before using it [Can be NULL]</param>
        public Encryptor(Algorithm algorithm, KeySizes keysize, String password, byte[] passwordSalt)
        {
            Initialize(algorithm, keysize, password, passwordSalt);
        }

        public Encryptor(EncryptorInfoBlock eib)
        {
            // Only 128, 192 and 256 are accepted; any other size throws before the cipher is
            // created.
            KeySizes keysize = KeySizes.Bits128;
            switch (eib.KeySize)
            {
                case 128: 
                    keysize = KeySizes.Bits128;
                    break;
                case 192: 
                    keysize = KeySizes.Bits192;
                    break;
                case 256: 
                    keysize = KeySizes.Bits256;
                    break;
                default:
                    throw new System.Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46557));
            }

            Algorithm algo = Algorithm.AES;
            // Names must match exactly and case-sensitively the strings written by Initialize,
            // since Export stores AlgorithmName as it stands.
            switch (eib.AlgorithmName)
            {
                case "AES":
                    algo = Algorithm.AES;
                    break;
                case "RC2":
                    algo = Algorithm.RC2;
                    break;
                case "TripleDES":
                    algo = Algorithm.TripleDES;
                    break;
                default:
                    throw new System.Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46347));
            }
            byte[] salt = null;
            // Throws if Salt is null or not valid Base64, so a block without a salt cannot be
            // imported even though Initialize accepts a null salt.
            salt = Convert.FromBase64String(eib.Salt);
            Initialize(algo, keysize, eib.Password, salt);
        }

        /// <summary>
        /// Size of crypto key in bits
        /// </summary>
        public int KeySize
        {
            // Reports the size set on the cipher in Initialize, in bits.
            get { return mobjCryptoService.KeySize; }
        }

        /// <summary>
        /// Returns text name of algorithm
        /// </summary>
        public string AlgorithmName
        {
            get { return algoString; }
        }

        /// <summary>
        /// Salt value for password, randomly generated if not supplied in constructor
        /// </summary>
        public byte[] Salt
        {
            get { return salt; }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Encryption routines
        /// <summary>
        /// Encrypt a byte array and write it to a Stream
        /// </summary>
        /// <param name="data">Byte array to encrypt</param>
        /// <param name="stream">Stream object to which to write the encrypted data</param>
        public void Encrypt(byte[] data, Stream stream)
        {
            try
            {
                // A new encryptor transform is created per call, so each call restarts from the
                // fixed IV and equal plaintexts give equal ciphertexts.
                CryptoStream encStream = new CryptoStream(stream, mobjCryptoService.CreateEncryptor(), CryptoStreamMode.Write);
                encStream.Write(data, 0, data.Length);
                // Writes the PKCS7 padding; without it the last partial block is never emitted.
                // The CryptoStream is not disposed, which leaves the caller's stream open.
                encStream.FlushFinalBlock();
            }
            catch (Exception e)
            {
                throw new Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46154), e);
            }
        }

        /// <summary>
        /// Decrypt data from Stream and return as byte array
        /// </summary>
        /// <param name="stream">Stream from which to read the encrypted data</param>
        /// <returns></returns>
        public byte[] Decrypt(Stream stream)
        {
            if (stream == null)
            {
                throw new ArgumentNullException();
            }

            MemoryStream ms = new MemoryStream();
            try
            {
                CryptoStream decStream = new CryptoStream(stream, mobjCryptoService.CreateDecryptor(), CryptoStreamMode.Read);
                // A 256-byte buffer is only the read chunk size; output length is whatever the
                // decryptor yields after padding is removed.
                byte[] line = new byte[256];
                int read = 0;

                while ((read = decStream.Read(line, 0, line.Length)) != 0)
                {
                    ms.Write(line, 0, read);
                }

                // A wrong key or corrupted data usually surfaces here as a padding error, rethrown
                // wrapped below.
                return ms.ToArray();
            }
            catch (Exception e)
            {
                throw new Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46189), e);
            }
            finally
            {
                ms.Close();
            }
        }

        public string Decrypt(string s)
        {
            using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(s)))
            {
                byte[] dec = Decrypt(stream);
                // Pairs with Encrypt(string): both sides use Encoding.Default, so strings must be
                // decrypted on a machine with the same ANSI code page to round-trip non-ASCII
                // text.
                return System.Text.Encoding.Default.GetString(dec);
            }
        }

        /// <summary>
        /// Decrypt data from Stream and return as string
        /// </summary>
        /// <param name="stream">Stream from which to read the encrypted data</param>
        /// <returns></returns>
        public string DecryptToString(Stream stream)
        {

            byte[] dec = Decrypt(stream);
            // Reverses Encrypt(string, Stream), which Base64-encodes the text before encrypting;
            // stream data from Encrypt(byte[]) will fail the Base64 step.
            return System.Text.Encoding.Default.GetString(Convert.FromBase64String(System.Text.Encoding.Default.GetString(dec)));
        }

        /// <summary>
        /// Encrypt string data and write to Stream
        /// </summary>
        /// <param name="text">String to be encrypted</param>
        /// <param name="stream">Stream to where encrypted data will be written</param>
        public void Encrypt(string text, Stream stream)
        {
            // Text is Base64-encoded before encryption, e.g. "ab" becomes "YWI=", so the plaintext
            // is always ASCII; only DecryptToString reads this back.
            byte[] data = System.Text.Encoding.Default.GetBytes(Convert.ToBase64String(System.Text.Encoding.Default.GetBytes(text)));
            Encrypt(data, stream);
        }

        /// <summary>
        /// Returns Base64 ciphertext with no inner Base64 layer, so its pair is Decrypt(string),
        /// not DecryptToString.
        /// </summary>
        public string Encrypt(string s)
        {
            byte[] data = System.Text.Encoding.Default.GetBytes(s);
            using (MemoryStream back = new MemoryStream())
            {
                Encrypt(data, back);
                back.Seek(0, SeekOrigin.Begin);

                // GetBuffer can be larger than the written data, so exactly Length bytes are
                // copied.
                byte[] buffer = new byte[back.Length];
                System.Array.Copy(back.GetBuffer(), 0, buffer, 0, back.Length);
                return Convert.ToBase64String(buffer);
            }
        }

        #endregion

        #region File handling

        /// <summary>
        /// Encrypt file and write encrypted stream to separate file
        /// </summary>
        /// <param name="fileToEncrypt">Filename of file containing plan text to be encrypted</param>
        /// <param name="destination">Filename of file where encrypted output will be written</param>
        public void EncryptFile(string fileToEncrypt, string destination)
        {
            FileStream fs = File.Open(fileToEncrypt, FileMode.Open);
            try
            {
                byte[] plain = new byte[fs.Length];
                // A single Read is assumed to fill the whole array; the count is not checked.
                int read = fs.Read(plain, 0, plain.Length);
                // The source is closed and the variable nulled before opening the destination so
                // the finally block closes only the stream still open, and the same path can be
                // used as both.
                fs.Close();
                fs.Dispose();
                fs = null;

                fs = File.Open(destination, FileMode.Create);
                Encrypt(plain, fs);
            }
            catch (Exception e)
            {
                throw new Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46224), e);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }

        /// <summary>
        /// Decrypt file and write clear text to separate file
        /// </summary>
        /// <param name="fileToDecrypt">Filename of file containing encrypted data</param>
        /// <param name="destination">Filename of file where decrypted output will be written</param>
        public void DecryptFile(string fileToDecrypt, string destination)
        {
            FileStream fs = File.Open(fileToDecrypt, FileMode.Open);
            try
            {
                // The whole file is decrypted into memory before the destination is created, so a
                // failed decrypt leaves any existing destination untouched.
                byte[] dec = Decrypt(fs);
                fs.Close();
                fs.Dispose();
                fs = null;

                fs = File.Open(destination, FileMode.Create);
                fs.Write(dec, 0, dec.Length);
            }
            catch (Exception e)
            {
                throw new Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46269), e);
            }
            finally
            {
                if (fs != null)
                {
                    fs.Close();
                    fs.Dispose();
                }
            }
        }
        #endregion

        #region Export/Import
        /// <summary>
        /// Export encryption key information (Algorithm, KeySize, Password, Salt) to file
        /// </summary>
        /// <param name="filename">File to which to export to</param>
        /// <param name="password">Password stored in the exported information</param>
        public void Export(string filename, string password)
        {
            Export(filename, password, "");
        }
        /// <summary>
        /// The password goes into the XML as given, not the one used to build this instance; Import
        /// uses that stored value to rebuild the key.
        /// </summary>
        public void Export(string filename, string password, string productName)
        {
            TextWriter w = null;
            // Salt is stored as Base64 to survive XML; the constructor taking an
            // EncryptorInfoBlock decodes it back.
            EncryptorInfoBlock eib = new EncryptorInfoBlock(AlgorithmName, KeySize, password, Convert.ToBase64String(salt));
            eib.ProductName = productName;

            try
            {
                XmlSerializer s = new XmlSerializer(typeof(EncryptorInfoBlock));
                w = new StreamWriter(filename);
                s.Serialize(w, eib);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (w != null)
                {
                    w.Close();
                }
            }
        }

        /// <summary>
        /// Import Key information from XML file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns>Encryptor object</returns>
        public static Encryptor Import(string filename)
        {
            TextReader w = null;
            XmlSerializer s = new XmlSerializer(typeof(EncryptorInfoBlock));
            try
            {
                w = new StreamReader(filename);
                // A file whose root does not match makes Deserialize throw; a null result would
                // fail inside the constructor.
                return new Encryptor(s.Deserialize(w) as EncryptorInfoBlock);
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (w != null)
                {
                    w.Close();
                }
            }
        }
        public static Encryptor Import(string filename, out string productName)
        {
            EncryptorInfoBlock eib;
            Encryptor e = ImportInfo(filename, out eib);
            // ProductName is null when the Product attribute is absent from the file.
            productName = eib.ProductName;
            return e;
        }
        #endregion

        private void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Clear wipes key material; only the explicit Dispose path reaches it since no
                    // finalizer is declared.
                    mobjCryptoService.Clear();
                }
                this.disposed = true;
            }
        }

        /// <summary>
        /// Initializes cypher instance
        /// </summary>
        /// <param name="algorithm">Cypher algorithm</param>
        /// <param name="keysize">Size of cryptographic key in bits</param>
        /// <param name="password">Encrypt/Decrypt password</param>
        /// <param name="passwordSalt">Salt to password [Can be NULL] if NULL will randomly generate value</param>
        private void Initialize(Algorithm algorithm, KeySizes keysize, String password, byte[] passwordSalt)
        {
            switch (algorithm)
            {
                case Algorithm.AES:
                    mobjCryptoService = Rijndael.Create();          // This is AES
                    algoString = "AES";
                    break;
                case Algorithm.TripleDES:
                    mobjCryptoService = TripleDES.Create();
                    algoString = "TripleDES";
                    break;
                case Algorithm.RC2:
                    mobjCryptoService = RC2.Create();
                    algoString = "RC2";
                    break;
                default:
                    throw new Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46347));
            }

            // An 8-byte random salt is made when none is given; it must be kept (Salt or Export)
            // or the key cannot be derived again.
            this.salt = passwordSalt != null ? passwordSalt : GenerateRandomBytes(8);

            // Hash name 
            PasswordDeriveBytes pdb1 = new PasswordDeriveBytes(password, salt);
            pdb1.HashName = A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46416);
            // KeySize must be set before deriving so the byte count below matches; setting it also
            // discards any previously generated key.
            mobjCryptoService.KeySize = (int)keysize;
            mobjCryptoService.Padding = PaddingMode.PKCS7;
            // Sizes
            mobjCryptoService.Key = pdb1.GetBytes(mobjCryptoService.KeySize / 8);
            // BlockSize differs per algorithm, e.g. 128 bits for AES gives a 16-byte IV, 64 bits
            // for TripleDES and RC2 gives 8.
            mobjCryptoService.IV = pdb1.GetBytes(mobjCryptoService.BlockSize / 8);
        }

        /// <summary>
        /// Initializes cypher instance from a previously exported key info file
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        private static Encryptor ImportInfo(string filename, out EncryptorInfoBlock eib)
        {
            TextReader w = null;
            try
            {
                XmlSerializer s = new XmlSerializer(typeof(EncryptorInfoBlock));
                w = new StreamReader(filename);
                // eib is assigned before the constructor runs, but on any exception the out value
                // is never seen because the method throws.
                eib = s.Deserialize(w) as EncryptorInfoBlock;
                return new Encryptor(eib);
            }
            catch (Exception e)
            {
                throw new Exception(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46425), e);
            }
            finally
            {
                if (w != null)
                {
                    w.Close();
                }
            }
        }


        /// <summary>
        /// Generate some crypto bytes
        /// </summary>
        /// <param name="size">Number of bytes</param>
        /// <returns>Generated bytes</returns>
        private byte[] GenerateRandomBytes(int size)
        {
            // Zero or negative sizes throw.
            if (size < 1)
            {
                throw new ArgumentException(A.cf7c89e5dc828fb76f2241f1aeb07cf3a.c996aec85b59dc9f69ea7e0598f8e9cab(46498));
            }

            byte[] bytes = new byte[size];
            RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider();
            rng.GetBytes(bytes);
            return bytes;
        }

        public enum Algorithm
        {
            TripleDES,
            AES,
            RC2
        }

        /// <summary>
        /// Values equal bit counts and are cast straight to the cipher's KeySize; not every size
        /// fits every algorithm, and an illegal one throws when set.
        /// </summary>
        public enum KeySizes
        {
            Bits128 = 128,
            Bits192 = 192,
            Bits256 = 256
        }
    }

    /// <summary>
    /// Class that contains information needed to read and interpret encrypted information
    /// </summary>
    [XmlRoot("PRIVIVANEncryptorExport")]
    public class EncryptorInfoBlock
    {
        private int keySize;
        private string algorithmName;
        private string salt;
        private string password;
        private string productName;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="algorithmName">Name of the algorith</param>
        /// <param name="keysize">Keysize</param>
        /// <param name="password">Password</param>
        /// <param name="salt">Salt</param>
        public EncryptorInfoBlock(string algorithmName, int keysize, string password, string salt)
        {
            this.keySize = keysize;
            this.algorithmName = algorithmName;
            this.password = password;
            this.salt = salt;
        }

        /// <summary>
        /// Parameterless constructor required by XmlSerializer for deserialization.
        /// </summary>
        protected EncryptorInfoBlock()
        {
        }

        [XmlElement("KeySize")]
        public int KeySize
        {
            get { return keySize; }
            set { keySize = value; }
        }

        [XmlElement("AlgorithmName")]
        public string AlgorithmName
        {
            get { return algorithmName; }
            set { algorithmName = value; }
        }

        [XmlElement("Password")]
        public string Password
        {
            get { return password; }
            set { password = value; }
        }

        [XmlElement("Salt")]
        public string Salt
        {
            get { return salt; }
            set { salt = value; }
        }

        [XmlAttribute("Product")]
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }
    }
}
