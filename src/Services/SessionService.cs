/*
 * Keeps the logged-in user's token and user data in memory and stores them as JSON in a per-user
 * file under local application data, encrypted with DPAPI when that works. The single instance
 * loads on first access. It reads the current file, or moves an older plain JSON file into the new
 * format by saving it again. Each save rewrites the whole file and removes the older file.
 * Clearing empties memory and deletes both files.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using EBD_Ixvito.Models;

namespace EBD_Ixvito.Services
{
    public class SessionService
    {
        private static SessionService _instance;
        private static readonly string SessionDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBD Ixvito");
        private static readonly string SessionFile = Path.Combine(SessionDirectory, "session.dat");
        private const string LegacySessionFile = "session.json";

        private string _token;
        private UsuarioDto _usuario;

        public static SessionService Instance
        {
            // The instance is created lazily, so the constructor's Load, and its file reads, run
            // on the first access.
            get { return _instance ?? (_instance = new SessionService()); }
        }

        public string Token { get { return _token; } }
        public UsuarioDto Usuario { get { return _usuario; } }

        public bool IsLogado
        {
            get
            {
                // Logged-in state depends only on the token, so a stored user with a blank token
                // counts as logged out.
                return !string.IsNullOrWhiteSpace(_token);
            }
        }

        // Disparado sempre que os dados do usuário são atualizados
        public event Action UsuarioAtualizado;

        private SessionService()
        {
            Load();
        }

        /// <summary>
        /// Unlike SalvarUsuario, this does not raise UsuarioAtualizado.
        /// </summary>
        public void Salvar(string token, UsuarioDto usuario)
        {
            _token = token;
            _usuario = usuario;
            Save();
        }

        public void SalvarUsuario(UsuarioDto usuario)
        {
            _usuario = usuario;
            Save();
            // Raised after Save, so handlers run once the new user data has been written.
            UsuarioAtualizado?.Invoke();
        }

        public void Limpar()
        {
            _token = null;
            _usuario = null;
            DeleteIfExists(SessionFile);
            DeleteIfExists(LegacySessionFile);
        }

        private void Save()
        {
            Directory.CreateDirectory(SessionDirectory);

            var session = new SessionData
            {
                Token = _token,
                Usuario = _usuario
            };

            var json = JsonConvert.SerializeObject(session);
            var data = Encoding.UTF8.GetBytes(json);

            try
            {
                // CurrentUser scope ties the encrypted bytes to the same Windows user account.
                data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            }
            catch
            {
                // Fallback local para ambientes sem DPAPI.
            }

            File.WriteAllBytes(SessionFile, data);
            DeleteIfExists(LegacySessionFile);
        }

        private void Load()
        {
            // The current file takes priority, and the legacy file is deleted only after the
            // current file loads.
            if (TryLoad(SessionFile))
            {
                DeleteIfExists(LegacySessionFile);
                return;
            }

            // Saving again writes the legacy data in the current format, and Save then deletes the
            // legacy file.
            if (TryLoadLegacy())
                Save();
        }

        /// <summary>
        /// Any failure while reading, decoding or parsing returns false and leaves the in-memory
        /// session unchanged.
        /// </summary>
        private bool TryLoad(string path)
        {
            try
            {
                if (!File.Exists(path)) return false;

                var data = File.ReadAllBytes(path);
                try
                {
                    // If unprotecting fails, the bytes are decoded as UTF-8 as they were read.
                    data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
                }
                catch
                {
                    // Arquivo sem criptografia: lido como texto puro.
                }

                var json = Encoding.UTF8.GetString(data);
                return ApplySessionJson(json);
            }
            catch { return false; }
        }

        private bool TryLoadLegacy()
        {
            try
            {
                // A relative path, so it resolves against the process's current working directory.
                if (!File.Exists(LegacySessionFile)) return false;
                var json = File.ReadAllText(LegacySessionFile);
                return ApplySessionJson(json);
            }
            catch { return false; }
        }

        private bool ApplySessionJson(string json)
        {
            var session = JsonConvert.DeserializeObject<SessionData>(json);
            // A missing or blank token rejects the whole file, even when user data is present.
            if (session == null || string.IsNullOrWhiteSpace(session.Token)) return false;

            _token = session.Token;
            _usuario = session.Usuario;
            return true;
        }

        private static void DeleteIfExists(string path)
        {
            try
            {
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
                // Limpeza local nao deve bloquear a aplicacao.
            }
        }

        /// <summary>
        /// Shape of the stored JSON, for example {"Token":"...","Usuario":{...}}.
        /// </summary>
        private sealed class SessionData
        {
            public string Token { get; set; }
            public UsuarioDto Usuario { get; set; }
        }
    }
}
