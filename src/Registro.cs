using System;
using Microsoft.Win32;

namespace ConcentradorManager
{
    /// <summary>
    /// The program's settings, kept under HKEY_CURRENT_USER\Software\ConcentradorManager (Mono keeps
    /// that key in a file) and read back when a Registro is made.
    /// </summary>
    public class Registro
    {
        private const String Chave = @"Software\ConcentradorManager";

        public String codigoAtivacao = "";
        /// <summary>Seconds between two server searches.</summary>
        public int frequencia = 30;
        public String diretorioContingencia = "";

        public Registro()
        {
            using (RegistryKey chave = Registry.CurrentUser.OpenSubKey(Chave))
            {
                if (chave != null)
                {
                    codigoAtivacao = (String)chave.GetValue("codigoAtivacao", codigoAtivacao);
                    frequencia = (int)chave.GetValue("frequencia", frequencia);
                    diretorioContingencia = (String)chave.GetValue("diretorioContingencia", diretorioContingencia);
                }
            }
        }

        public void Salva()
        {
            using (RegistryKey chave = Registry.CurrentUser.CreateSubKey(Chave))
            {
                chave.SetValue("codigoAtivacao", codigoAtivacao);
                chave.SetValue("frequencia", frequencia, RegistryValueKind.DWord);
                chave.SetValue("diretorioContingencia", diretorioContingencia);
            }
        }

        /// <summary>
        /// The settings sent to every hub, as configuration text.
        /// </summary>
        public String DadosConfiguracaoGlobal()
        {
            return "codigoAtivacao=" + codigoAtivacao;
        }
    }
}
