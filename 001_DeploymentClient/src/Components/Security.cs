using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace Deployment_Client.Components
{
    /// <summary>
    /// Pairs this computer with the server, fetches the socket token and holds the keys that
    /// authenticate package sources and LAN peers of the same domain.
    /// </summary>
    internal class Security
    {
        private readonly Settings _settings;
        internal string AuthKeyFile { get; set; }
        /// <summary>
        /// An empty string means not paired. PairClient only skips pairing when both keys are
        /// non-empty.
        /// </summary>
        internal string AuthKey { get; set; } = "";
        internal string DomainKey { get; set; } = "";
        internal string token = "";

        internal Security(Settings settings)
        {
            _settings = settings;
            AuthKeyFile = settings.ProgramFolderPath + "authKey";
            ReadAuthKeyFile();
        }

        /// <summary>
        /// A missing or unreadable file leaves both keys empty, which makes the next PairClient
        /// call pair again.
        /// </summary>
        private void ReadAuthKeyFile()
        {
            try
            {
                if (File.Exists(AuthKeyFile))
                {
                    dynamic keys = JsonConvert.DeserializeObject(File.ReadAllText(AuthKeyFile));
                    // A property missing from the file reads as null and is stored as "".
                    AuthKey = (string)keys.authKey ?? "";
                    DomainKey = (string)keys.domainKey ?? "";
                }
            }
            catch (Exception e)
            {
                Log.Write("Could not read auth key file: " + e.Message);
            }
        }

        private WebClient CreateWebClient()
        {
            WebClient wc = new WebClient();
            if (_settings.proxy != null)
            {
                wc.Proxy = _settings.proxy;
            }
            return wc;
        }

        /// <summary>
        /// Pairs this computer with the server unless it is already paired.
        /// </summary>
        /// <returns>true if paired, else false</returns>
        internal bool PairClient(bool force)
        {
            // Without force, a stored pair of keys is kept and no request is sent.
            if (!force && AuthKey != "" && DomainKey != "")
                return true;

            try
            {
                using (WebClient wc = CreateWebClient())
                {
                    wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                    JObject request = new JObject(
                        new JProperty("computerUID", _settings.ComputerUID),
                        new JProperty("computerName", Environment.MachineName));
                    dynamic keys = JsonConvert.DeserializeObject(wc.UploadString(_settings.BaseURL + "pair", request.ToString()));
                    string authKey = keys.authKey;
                    string domainKey = keys.domainKey;
                    // A partial answer changes nothing: the old keys stay in memory and on disk.
                    if (String.IsNullOrEmpty(authKey) || String.IsNullOrEmpty(domainKey))
                    {
                        Log.Write("Pairing answer did not hold the keys.");
                        return false;
                    }
                    // The file is written before the fields are set. If the write throws, the
                    // in-memory keys stay unchanged and false is returned.
                    File.WriteAllText(AuthKeyFile, new JObject(new JProperty("authKey", authKey), new JProperty("domainKey", domainKey)).ToString());
                    AuthKey = authKey;
                    DomainKey = domainKey;
                    Log.Write("Pairing client is done.");
                    return true;
                }
            }
            catch (Exception e)
            {
                Log.Write("PairClient: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Fetches a fresh socket token from the server.
        /// </summary>
        /// <returns>true if the server gave a token</returns>
        internal bool GetToken()
        {
            try
            {
                using (WebClient wc = CreateWebClient())
                {
                    // The auth key itself is never sent, only its time-salted hash. The server has
                    // to compute the same window for the key to match.
                    string newToken = wc.DownloadString(_settings.BaseURL + "token?computerUID=" + Uri.EscapeDataString(_settings.ComputerUID) + "&key=" + SaltSecretWithTime(AuthKey));
                    // An empty answer or an exception leaves the previous token in place.
                    if (!String.IsNullOrEmpty(newToken))
                    {
                        token = newToken;
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Log.Write("GetToken: " + e.Message);
            }
            return false;
        }

        /// <summary>
        /// Hashes the secret together with the current time window, so the result changes every given seconds.
        /// </summary>
        internal string SaltSecretWithTime(string secret, int seconds = 0)
        {
            // Zero or a negative value falls back to Settings.socketAuthKeyChangeInSeconds.
            if (seconds <= 0)
                seconds = Settings.socketAuthKeyChangeInSeconds;
            // Example: with 3600 seconds, every Unix time from 7200 to 10799 gives window 2, and
            // the text "secret:2" is hashed. Both sides need the same seconds and clocks in the
            // same window.
            long window = DateTimeOffset.UtcNow.ToUnixTimeSeconds() / seconds;
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(secret + ":" + window));
                // The result is always 64 lowercase hex characters.
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }

        /// <summary>
        /// SHA-256 turns a domain key of any length into the 32-byte key of AES-256.
        /// </summary>
        private byte[] GetDomainCryptKey()
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(DomainKey));
            }
        }

        /// <summary>
        /// Encrypts text with the domain key, so only computers of the same domain can read it.
        /// </summary>
        internal string EncryptString(string text)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = GetDomainCryptKey();
                // A fresh IV per call makes two encryptions of the same text differ.
                aes.GenerateIV();
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plain = Encoding.UTF8.GetBytes(text);
                    byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                    // Layout before Base64: the 16-byte IV, then the cipher text. TryDecryptString
                    // reads it back in that order.
                    byte[] result = new byte[aes.IV.Length + cipher.Length];
                    Buffer.BlockCopy(aes.IV, 0, result, 0, aes.IV.Length);
                    Buffer.BlockCopy(cipher, 0, result, aes.IV.Length, cipher.Length);
                    return Convert.ToBase64String(result);
                }
            }
        }

        /// <summary>
        /// Decrypts text encrypted with the domain key.
        /// </summary>
        /// <returns>the text, or "" if it could not be decrypted</returns>
        internal string DecryptString(string text)
        {
            // Here a failure cannot be told apart from an empty plaintext; TryDecryptString makes
            // that distinction.
            return TryDecryptString(text, out string result) ? result : "";
        }

        /// <returns>true if the text was encrypted with this domain's key</returns>
        internal bool TryDecryptString(string text, out string result)
        {
            result = "";
            // Bad Base64, data shorter than the IV, or a decryption error all end in the catch,
            // giving false with result "".
            try
            {
                byte[] data = Convert.FromBase64String(text);
                using (Aes aes = Aes.Create())
                {
                    aes.Key = GetDomainCryptKey();
                    // One block of 128 bits, that is 16 bytes, matching the IV that EncryptString
                    // prepends.
                    byte[] iv = new byte[aes.BlockSize / 8];
                    Buffer.BlockCopy(data, 0, iv, 0, iv.Length);
                    aes.IV = iv;
                    using (ICryptoTransform decryptor = aes.CreateDecryptor())
                    {
                        result = Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                        return true;
                    }
                }
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Each character costs 4 random bytes, reduced modulo the alphabet size. A length of zero
        /// or less gives "".
        /// </summary>
        internal string GeneratePassword(int length)
        {
            const string chars = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789!#%&()=?+-_";
            StringBuilder password = new StringBuilder();
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                byte[] data = new byte[4];
                while (password.Length < length)
                {
                    rng.GetBytes(data);
                    password.Append(chars[(int)(BitConverter.ToUInt32(data, 0) % (uint)chars.Length)]);
                }
            }
            return password.ToString();
        }

        /// <summary>
        /// Creates the local user, or sets the password of an existing one, and adds it to the local Administrators group.
        /// </summary>
        /// <returns>true if both succeeded</returns>
        internal bool CreateLocalWindowsAdminUser(string username, string password)
        {
            try
            {
                // The group is found by its well-known SID, so the name used is the localized one
                // on this system.
                string adminGroup = new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)).Value.Split('\\')[1];

                // With /add the command fails for an existing user, so the second command then
                // only sets that user's password.
                if (!Process.CmdCommand("net user \"" + username + "\" \"" + password + "\" /add")
                    && !Process.CmdCommand("net user \"" + username + "\" \"" + password + "\""))
                    return false;

                return Process.CmdCommand("net localgroup \"" + adminGroup + "\" \"" + username + "\" /add");
            }
            catch (Exception e)
            {
                Log.Write("CreateLocalWindowsAdminUser: " + e.Message);
            }
            return false;
        }
    }
}
