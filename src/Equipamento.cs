using System;

namespace ConcentradorManager
{
    /// <summary>
    /// One SAT device of a hub server, known by its serial, with the documents the hub lists for it.
    /// </summary>
    public class Equipamento
    {
        private String numeroSerie;
        public ListaDocumentos documentos;

        public Equipamento(String n_numeroSerie, Registro n_registro)
        {
            numeroSerie = n_numeroSerie;
            documentos = new ListaDocumentos();
        }

        public String Identificacao()
        {
            return numeroSerie;
        }

        /// <summary>
        /// Rebuilds the document list from a block sat|serial|n|file 1|folder 1|...|file n|folder n
        /// and returns how many fields it used, 3 + 2n (less when the block is cut short, never 0).
        /// </summary>
        public int Atualiza(String endereco, String[] parametros)
        {
            int quantidade = 0;
            if (parametros.Length > 2)
            {
                Int32.TryParse(parametros[2], out quantidade);
            }

            documentos.lista.Clear();
            int i = 3;
            while ((quantidade > 0) && (i + 1 < parametros.Length))
            {
                ListaDocumentos.DocumentoSAT documento = new ListaDocumentos.DocumentoSAT();
                documento.arquivo = parametros[i];
                documento.diretorioRemoto = parametros[i + 1];
                documentos.lista.Add(documento);
                i += 2;
                quantidade--;
            }
            return Math.Min(i, parametros.Length);
        }

        /// <summary>
        /// A SAT reply is session|code|message|...; it is shown as "code - message".
        /// </summary>
        public String ProcessaResposta(String resposta)
        {
            if (String.IsNullOrEmpty(resposta))
            {
                return "Sem comunicação";
            }
            String[] campos = resposta.Split('|');
            if (campos.Length >= 3)
            {
                return campos[1] + " - " + campos[2];
            }
            return resposta;
        }
    }
}
