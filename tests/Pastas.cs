/*
 * Helpers shared by the test classes: unique temporary roots, managed folders marked with
 * ReparoCliente.Marcador, complete-looking client layouts, in-memory zip packages, and SHA-256 hex
 * strings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

internal static class Pastas
{
   internal static string Nova()
   {
      // The "N" format gives 32 hex digits with no hyphens, so each test instance gets its own
      // folder.
      string pasta = Path.Combine(Path.GetTempPath(), "universo-testes-" + Guid.NewGuid().ToString("N"));
      Directory.CreateDirectory(pasta);
      return pasta;
   }

   internal static string Gerenciada(string pasta)
   {
      Directory.CreateDirectory(pasta);
      File.WriteAllText(Path.Combine(pasta, ReparoCliente.Marcador), "lornerio-windows-854");
      return pasta;
   }

   internal static string Completa(string pasta)
   {
      Directory.CreateDirectory(Path.Combine(pasta, "data"));
      Directory.CreateDirectory(Path.Combine(pasta, "modules"));
      File.WriteAllText(Path.Combine(pasta, "init.lua"), "");
      // Cliente.exe must exist in the test output folder, and File.Copy throws if the target
      // already exists, so call this once per folder.
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cliente.exe"), Path.Combine(pasta, "Cliente.exe"));
      return pasta;
   }

   internal static byte[] Zip(IEnumerable<KeyValuePair<string, byte[]>> arquivos)
   {
      using (MemoryStream dados = new MemoryStream())
      {
         // leaveOpen keeps the MemoryStream usable after the archive is disposed, and disposing
         // first is what writes the central directory before ToArray.
         using (ZipArchive zip = new ZipArchive(dados, ZipArchiveMode.Create, true))
            foreach (KeyValuePair<string, byte[]> arquivo in arquivos)
               using (Stream entrada = zip.CreateEntry(arquivo.Key).Open())
                  entrada.Write(arquivo.Value, 0, arquivo.Value.Length);
         return dados.ToArray();
      }
   }

   internal static string Hash(byte[] dados)
   {
      // BitConverter yields "AB-CD-…"; dropping the hyphens leaves 64 uppercase hex characters.
      using (SHA256 sha = SHA256.Create())
         return BitConverter.ToString(sha.ComputeHash(dados)).Replace("-", String.Empty);
   }
}
