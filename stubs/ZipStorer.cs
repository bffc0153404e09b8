// Stand-in for the ZipStorer class that Manager.CompactaDiretorio uses; no package registry serves
// it. Only the members the program calls, written from those calls; the framework's ZipArchive
// does the work. It is compiled into the program (src/ConcentradorManager.csproj).
using System;
using System.IO;

namespace System.IO.Compression
{
    public class ZipStorer
    {
        public enum Compression : ushort { Store = 0, Deflate = 8 }

        private ZipArchive arquivo;

        /// <summary>
        /// Creates the zip file, replacing one of the same name. The comment is not kept.
        /// </summary>
        public static ZipStorer Create(String caminho, String comentario)
        {
            ZipStorer zip = new ZipStorer();
            zip.arquivo = new ZipArchive(new FileStream(caminho, FileMode.Create), ZipArchiveMode.Create);
            return zip;
        }

        public void AddFile(Compression metodo, String caminhoArquivo, String nomeNoZip, String comentario)
        {
            arquivo.CreateEntryFromFile(caminhoArquivo, nomeNoZip,
                metodo == Compression.Store ? CompressionLevel.NoCompression : CompressionLevel.Optimal);
        }

        public void Close()
        {
            arquivo.Dispose();
        }
    }
}
