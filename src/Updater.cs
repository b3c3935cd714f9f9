/*
 * Downloads one manifest file into dest plus ".tmp", in 64 KiB chunks, reporting the bytes
 * received so far after each chunk. The size and then the MD5 hash, compared without regard to
 * case, are checked before the existing file is replaced. Any failure, including cancellation
 * through Cancel, deletes the temporary file and rethrows to the caller.
 */
using System;
using System.IO;
using System.Net;

namespace Milezo
{
    // Download de um arquivo do manifesto: baixa ao lado do destino, confere tamanho e MD5 e só então troca.
    partial class Updater
    {
        void Download(string rel, string dest, long size, string hash, Action<long> progress)
        {
            string tmp = dest + ".tmp";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(dest));
                using (WebResponse resp = Net.Req(cfg.UpdateUrl + Net.Escape(rel)).GetResponse())
                using (Stream s = resp.GetResponseStream())
                using (FileStream fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 16))
                {
                    byte[] buf = new byte[1 << 16];
                    long got = 0;
                    int n;
                    while ((n = s.Read(buf, 0, buf.Length)) > 0)
                    {
                        if (Cancel) throw new OperationCanceledException();
                        fs.Write(buf, 0, n); got += n;
                        if (progress != null) progress(got);
                    }
                }
                if (new FileInfo(tmp).Length != size) throw new IOException("Tamanho errado ao baixar " + rel + ".");
                if (!string.Equals(Net.Md5(tmp), hash, StringComparison.OrdinalIgnoreCase)) throw new IOException("Arquivo corrompido ao baixar " + rel + ".");
                // The attributes are reset first, because a read-only file would block
                // File.Delete.
                if (File.Exists(dest)) { File.SetAttributes(dest, FileAttributes.Normal); File.Delete(dest); }
                File.Move(tmp, dest);
            }
            catch { TryDelete(tmp); throw; }
        }
    }
}
