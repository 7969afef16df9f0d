/*
 * Restores an installation folder from a repair package embedded in the assembly. Restaurar checks
 * the folder's release marker, takes a per-folder named mutex, makes sure no client from that
 * folder is running, then applies the package. Aplicar reads a tab-separated manifest of SHA-256
 * hashes and paths and stages only the files that are missing or differ. Every staged file is
 * extracted and verified before any is swapped in. If a step fails, files already swapped are
 * rolled back in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

internal static class ReparoCliente {
    /// <summary>
    /// Name of the marker file in the installation root; its trimmed content must equal Edicao.
    /// </summary>
    internal const string Marcador = "LorneRio.release";
    private const string Edicao = "lornerio-windows-854";

    /// <summary>
    /// Returns false for a blank path, a missing marker, read errors or any other content.
    /// </summary>
    internal static bool Gerenciado(string pasta) {
        if (string.IsNullOrWhiteSpace(pasta)) return false;
        var marcador = Path.Combine(pasta, Marcador);
        try { return File.Exists(marcador) && File.ReadAllText(marcador).Trim() == Edicao; }
        catch (IOException) { return false; } catch (UnauthorizedAccessException) { return false; }
    }
    // Evita dois processos operarem a mesma instalação ao mesmo tempo.
    internal static Mutex ReservarPasta(string pasta) {
        using (SHA256 hash = SHA256.Create()) {
            // Normalizes so that "C:\Jogo\" and "c:\jogo" map to the same mutex; hashing gives a
            // fixed-length, backslash-free name of dash-separated hex pairs.
            var normalizada = Path.GetFullPath(pasta).TrimEnd(Path.DirectorySeparatorChar).ToUpperInvariant();
            string chave = BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(normalizada)));
            Mutex trava = new Mutex(false, @"Local\LorneRio-" + chave);
            // WaitOne(0) tries once without waiting; an AbandonedMutexException still grants
            // ownership, so the mutex is returned.
            try { if (trava.WaitOne(0)) return trava; }
            catch (AbandonedMutexException) { return trava; }
            // Another process holds this folder: release the handle and report that it is busy.
            trava.Dispose();
            throw new InvalidOperationException("Esta instalação já está passando por outra operação.");
        }
    }
    internal static int Restaurar(string pasta) {
        if (!Gerenciado(pasta)) throw new InvalidOperationException("Selecione a edição Windows do Universo Pokémon.");
        using (Mutex trava = ReservarPasta(pasta)) {
            // ReleaseMutex runs before the using block disposes the mutex, on the same thread that
            // acquired it.
            try { ConferirFechado(pasta); return Aplicar(Path.GetFullPath(pasta)); }
            finally { trava.ReleaseMutex(); }
        }
    }
    internal static void ConferirFechado(string pasta) {
        var executavel = Path.Combine(Path.GetFullPath(pasta), "Cliente.exe");
        // Processes whose module path cannot be read leave caminho null, which never matches, so
        // they are skipped.
        foreach (var processo in Process.GetProcessesByName("Cliente")) using (processo) {
            string caminho = null;
            try { caminho = processo.MainModule.FileName; }
            catch (InvalidOperationException) {} catch (System.ComponentModel.Win32Exception) {}
            if (string.Equals(caminho, executavel, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Feche este cliente antes de alterar a instalação.");
        }
    }
    private static string Hash(Stream dados) {
        using (SHA256 sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", string.Empty);
    }
    internal static string HashArquivo(string caminho) {
        using (var arquivo = File.OpenRead(caminho)) return Hash(arquivo);
    }
    /// <summary>
    /// Walks the '/'-separated entry one segment at a time: "data/a.bin" becomes raiz\data\a.bin,
    /// while "data//a.bin" or "../x" is rejected. Any existing segment that is a reparse point also
    /// throws, which keeps the result inside raiz.
    /// </summary>
    internal static string Destino(string raiz, string entrada) {
        string atual = raiz;
        foreach (var parte in entrada.Split('/')) {
            if (parte.Length == 0 || parte == "." || parte == ".." ||
                parte.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new InvalidDataException("Caminho inválido no pacote de reparo.");
            atual = Path.Combine(atual, parte);
            if ((File.Exists(atual) || Directory.Exists(atual)) &&
                (File.GetAttributes(atual) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("O reparo exige arquivos e pastas locais da instalação.");
        }
        return atual;
    }
    private static int Aplicar(string raiz) {
        if ((File.GetAttributes(raiz) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Selecione a pasta real da instalação para reparar.");
        var origens = Assembly.GetExecutingAssembly();
        using (var recurso = origens.GetManifestResourceStream("Reparo.zip"))
        using (var pacote = new ZipArchive(recurso, ZipArchiveMode.Read))
        using (var manifestoRecurso = origens.GetManifestResourceStream("Reparo.tsv"))
        using (var manifesto = new StreamReader(manifestoRecurso)) return Aplicar(raiz, pacote, manifesto);
    }
    /// <summary>
    /// Each manifest line is hash, a tab, then a path that names both the zip entry and the
    /// destination under raiz.
    /// </summary>
    internal static int Aplicar(string raiz, ZipArchive pacote, TextReader manifesto) {
        if ((File.GetAttributes(raiz) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Selecione a pasta real da instalação.");
        var preparados = new List<Arquivo>();
        var aplicados = new List<Arquivo>();
        // A unique staging folder inside raiz keeps staged files on the same volume as their
        // targets.
        var trabalho = Path.Combine(raiz, ".universo-reparo-" + Guid.NewGuid().ToString("N"));
        bool preservar = false;
        try {
            for (string linha = manifesto.ReadLine(); linha != null; linha = manifesto.ReadLine()) {
                var campos = linha.Split('\t');
                var arquivo = new Arquivo { Destino = Destino(raiz, campos[1]) };
                arquivo.Existia = File.Exists(arquivo.Destino);
                // Files that already match are skipped: with 3 lines and 1 match, 2 files are
                // staged and 2 is returned.
                if (arquivo.Existia && string.Equals(campos[0], HashArquivo(arquivo.Destino), StringComparison.Ordinal))
                    continue;
                // Created only when a file first needs staging, so nothing is left behind when
                // every file already matches.
                Directory.CreateDirectory(trabalho);
                // Staged names follow the list index, such as 0.novo and 0.anterior, so each file
                // gets its own pair.
                var semente = Path.Combine(trabalho, preparados.Count.ToString());
                arquivo.Preparado = semente + ".novo";
                arquivo.Anterior = semente + ".anterior";
                var entrada = pacote.GetEntry(campos[1]);
                if (entrada == null) throw new InvalidDataException("Arquivo ausente no pacote de reparo.");
                using (var origem = entrada.Open())
                using (var destino = File.Open(arquivo.Preparado, FileMode.CreateNew)) origem.CopyTo(destino);
                // The extracted copy is verified before the installation is touched.
                if (!string.Equals(campos[0], HashArquivo(arquivo.Preparado), StringComparison.Ordinal))
                    throw new InvalidDataException("A integridade do pacote de reparo diverge do manifesto.");
                preparados.Add(arquivo);
            }
            // Swapping starts only after every file has been staged and verified.
            foreach (var arquivo in preparados) {
                Directory.CreateDirectory(Path.GetDirectoryName(arquivo.Destino));
                // File.Replace keeps the old file as Anterior so rollback can restore it.
                if (arquivo.Existia) File.Replace(arquivo.Preparado, arquivo.Destino,
                    arquivo.Anterior);
                else File.Move(arquivo.Preparado, arquivo.Destino);
                // Only completed swaps are recorded, so rollback undoes exactly those.
                aplicados.Add(arquivo);
            }
            return preparados.Count;
        } catch {
            // Reverse order undoes the most recent swap first.
            foreach (var arquivo in aplicados.AsEnumerable().Reverse()) {
                try {
                    if (arquivo.Existia) File.Replace(arquivo.Anterior, arquivo.Destino, null);
                    else File.Delete(arquivo.Destino);
                } catch (IOException) { preservar = true;
                } catch (UnauthorizedAccessException) { preservar = true; }
            }
            // If rollback could not finish, the staging folder with its backups is kept and its
            // path replaces the original error.
            if (preservar) throw new IOException("Os arquivos anteriores foram preservados em " + trabalho);
            throw;
        } finally { if (!preservar && Directory.Exists(trabalho)) Directory.Delete(trabalho, true); }
    }
    /// <summary>
    /// Per-file record: final path, staged new copy, backup path, and whether the target existed
    /// before.
    /// </summary>
    private sealed class Arquivo { internal string Destino, Preparado, Anterior; internal bool Existia; }
}
