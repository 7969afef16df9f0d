/*
 * Finds a game client folder, remembers a folder the user picks, checks the client executable's
 * SHA-256 and starts it. The constructor tries candidate folders in order and keeps the first one
 * accepted. If none is accepted, Pasta stays null until Selecionar stores a folder. Selecionar
 * writes the full path to a per-user text file, which the constructor reads back as its first
 * candidate next time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

internal sealed class Instalacao
{
   private const string Executavel = "Cliente.exe";
   private const string Hash854 = "6C5F0EFDAA5BF27B1D7D755D8623990DB8CF51D7969E6508BB2FC7D7E3E28D30";
   private readonly string preferencias;

   internal Instalacao(string basePath)
   {
      preferencias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                                            "UniversoPokemonLauncher", "cliente.txt");
      string manual = null;
      // A missing or unreadable preferences file is ignored, so the search simply goes on with the
      // folders derived from basePath.
      try
      {
         if (File.Exists(preferencias))
            manual = File.ReadAllText(preferencias).Trim();
      }
      catch (IOException)
      {
      }
      catch (UnauthorizedAccessException)
      {
      }

      // Order sets priority: the saved choice, then basePath\Cliente, then basePath itself, then a
      // path two levels above basePath.
      string[] candidatos = new string[]
      {
         manual,
         Path.Combine(basePath, "Cliente"),
         basePath,
         Path.Combine(basePath, "..", "..", "cliente-pc", "Windows")
      };
      // A folder is accepted if it is complete or if ReparoCliente.Gerenciado accepts it, so an
      // incomplete folder can still be chosen.
      foreach (string candidato in candidatos)
         if (Completa(candidato) || ReparoCliente.Gerenciado(candidato))
         {
            Pasta = Path.GetFullPath(candidato);
            return;
         }
   }

   internal string Pasta { get; private set; }

   internal static bool Completa(string pasta)
   {
      // A folder counts as complete when it has the executable, init.lua, data and modules. A
      // folder that ReparoCliente.Gerenciado accepts must also have the catalog files.
      return !String.IsNullOrWhiteSpace(pasta) &&
             File.Exists(Path.Combine(pasta, Executavel)) &&
             File.Exists(Path.Combine(pasta, "init.lua")) &&
             Directory.Exists(Path.Combine(pasta, "data")) &&
             Directory.Exists(Path.Combine(pasta, "modules")) &&
              (!ReparoCliente.Gerenciado(pasta) || CatalogoDisponivel(pasta));
   }

   internal static bool CatalogoDisponivel(string pasta)
   {
      string catalogo = Path.Combine(pasta, "data", "things", "854");
      return File.Exists(Path.Combine(catalogo, "Tibia.dat")) && File.Exists(Path.Combine(catalogo, "Tibia.spr"));
   }

   internal void Selecionar(string pasta)
   {
      if (!Completa(pasta) && !ReparoCliente.Gerenciado(pasta))
         throw new InvalidOperationException("Selecione uma instalação do Universo Pokémon.");

      string caminho = Path.GetFullPath(pasta);
      Directory.CreateDirectory(Path.GetDirectoryName(preferencias));
      File.WriteAllText(preferencias, caminho);
      Pasta = caminho;
   }

   internal static bool ConferirExecutavel(string pasta)
   {
      if (String.IsNullOrWhiteSpace(pasta))
         throw new DirectoryNotFoundException("Selecione a pasta do cliente.");

      using (FileStream stream = File.OpenRead(Path.Combine(pasta, Executavel)))
      using (SHA256 sha = SHA256.Create())
      {
         // BitConverter gives uppercase hex pairs joined by dashes. Removing the dashes leaves 64
         // uppercase characters, and the ordinal comparison is case-sensitive.
         string hash = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", String.Empty);
         return String.Equals(hash, Hash854, StringComparison.Ordinal);
      }
   }

   internal static Process Iniciar(string pasta)
   {
      using (System.Threading.Mutex mutex = ReparoCliente.ReservarPasta(pasta))
      {
         try
         {
            // Completeness is checked again while the mutex is held, just before launch.
            if (!Completa(pasta))
               throw new DirectoryNotFoundException("Selecione uma instalação completa do jogo.");

            ProcessStartInfo info = new ProcessStartInfo();
            info.FileName = Path.Combine(pasta, Executavel);
            info.WorkingDirectory = pasta;
            info.UseShellExecute = false;
            return Process.Start(info);
         }
         finally
         {
            // Runs even when the completeness check throws.
            mutex.ReleaseMutex();
         }
      }
   }
}
