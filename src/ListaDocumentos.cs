using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace ConcentradorManager
{
    /// <summary>
    /// The documents (CF-e XML files) that a hub keeps for one SAT device.
    /// </summary>
    public class ListaDocumentos
    {
        public List<DocumentoSAT> lista = new List<DocumentoSAT>();

        /// <summary>
        /// One line per document.
        /// </summary>
        public String listagemArquivos()
        {
            return String.Join(Environment.NewLine, lista.Select(documento => documento.nomeArquivo()));
        }

        public class DocumentoSAT
        {
            public String arquivo;
            public String diretorioRemoto;
            public String chave;
            /// <summary>0 for a sale (CFe), 1 for a cancellation (CFeCanc).</summary>
            public int tipo;
            public DateTime emissao;

            public String nomeArquivo()
            {
                return arquivo;
            }

            /// <summary>
            /// Reads the key, the kind and the issue time from the content of a CF-e XML file.
            /// </summary>
            public void parseArquivo(String conteudo)
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(conteudo);

                XmlElement infCFe = (XmlElement)xml.GetElementsByTagName("infCFe")[0];
                chave = infCFe.GetAttribute("Id").Substring("CFe".Length);
                tipo = xml.DocumentElement.LocalName == "CFeCanc" ? 1 : 0;

                XmlElement ide = (XmlElement)infCFe.GetElementsByTagName("ide")[0];
                emissao = DateTime.ParseExact(ide["dEmi"].InnerText + ide["hEmi"].InnerText, "yyyyMMddHHmmss", CultureInfo.InvariantCulture);
            }

            /// <summary>
            /// The SAT's serial: digits 23 to 31 of the key.
            /// </summary>
            public String numeroSerie()
            {
                return chave.Substring(22, 9);
            }
        }
    }
}
