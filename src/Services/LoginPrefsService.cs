using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;

namespace EBD_Ixvito.Services
{
    /// <summary>
    /// "Salvar login": accounts (e-mail and password) kept to sign in with one click. Stored in
    /// %LocalAppData%\EBD Ixvito\login.dat, encrypted with DPAPI like the session.
    /// </summary>
    public sealed class LoginPrefsService
    {
        private static LoginPrefsService? _instance;
        private static readonly string PrefDirectory =
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EBD Ixvito");
        private static readonly string PrefFile = Path.Combine(PrefDirectory, "login.dat");

        public static LoginPrefsService Instance => _instance ??= new LoginPrefsService();

        private Prefs _prefs = new();

        /// <summary>Off until the user ticks "Salvar login".</summary>
        public bool Enabled => _prefs.Enabled;

        /// <summary>The most recent account first. Turning saving off keeps them stored.</summary>
        public List<SavedAccount> Contas => _prefs.Contas;

        private LoginPrefsService()
        {
            try
            {
                if (!File.Exists(PrefFile)) return;
                var data = File.ReadAllBytes(PrefFile);
                try { data = ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser); }
                catch { /* Unencrypted file: read as plain text. */ }
                _prefs = JsonConvert.DeserializeObject<Prefs>(Encoding.UTF8.GetString(data)) ?? new Prefs();
            }
            catch { _prefs = new Prefs(); }
        }

        public void SetEnabled(bool enabled)
        {
            _prefs.Enabled = enabled;
            Save();
        }

        /// <summary>Kept only while saving is on; the same e-mail replaces its old entry.</summary>
        public void SalvarConta(string email, string senha, string nome, string? fotoUrl)
        {
            if (!Enabled) return;
            _prefs.Contas.RemoveAll(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));
            _prefs.Contas.Insert(0, new SavedAccount { Email = email, Senha = senha, Nome = nome, FotoUrl = fotoUrl });
            Save();
        }

        public void RemoverConta(string email)
        {
            _prefs.Contas.RemoveAll(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase));
            Save();
        }

        private void Save()
        {
            try
            {
                Directory.CreateDirectory(PrefDirectory);
                var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(_prefs));
                // Without DPAPI (outside Windows) the plain JSON is written, as for the session.
                try { data = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser); }
                catch { }
                File.WriteAllBytes(PrefFile, data);
            }
            catch { /* Saving is best-effort. */ }
        }

        public sealed class SavedAccount
        {
            public string Email { get; set; } = "";
            public string Senha { get; set; } = "";
            public string Nome { get; set; } = "";
            public string? FotoUrl { get; set; }
        }

        private sealed class Prefs
        {
            public bool Enabled { get; set; }
            public List<SavedAccount> Contas { get; set; } = new();
        }
    }
}
