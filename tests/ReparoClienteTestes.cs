/*
 * Tests ReparoCliente: Restaurar refills missing or altered essential files in a managed folder,
 * Aplicar checks a package against a tab-separated manifest before writing, and Destino rejects
 * paths that climb out of the root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using Xunit;

public sealed class ReparoClienteTestes : IDisposable
{
   private readonly string raiz = Pastas.Nova();

   public void Dispose()
   {
      Directory.Delete(raiz, true);
   }

   [Fact]
   public void RestaurarDevolveOsArquivosEssenciais()
   {
      string jogo = Pastas.Gerenciada(Path.Combine(raiz, "jogo"));
      // Builds a managed folder with an altered init.lua, the executable and the 854 dat/spr
      // files, which Instalacao does not yet consider complete.
      File.WriteAllText(Path.Combine(jogo, "init.lua"), "alterado");
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cliente.exe"), Path.Combine(jogo, "Cliente.exe"));
      Directory.CreateDirectory(Path.Combine(jogo, "data", "things", "854"));
      File.WriteAllText(Path.Combine(jogo, "data", "things", "854", "Tibia.dat"), "dat");
      File.WriteAllText(Path.Combine(jogo, "data", "things", "854", "Tibia.spr"), "spr");
      Assert.False(Instalacao.Completa(jogo));

      // Three files are expected to be restored. A second call restores none, and an unmanaged
      // folder throws InvalidOperationException.
      Assert.Equal(3, ReparoCliente.Restaurar(jogo));
      Assert.True(Instalacao.Completa(jogo));
      Assert.NotEqual("alterado", File.ReadAllText(Path.Combine(jogo, "init.lua")));
      Assert.Equal(0, ReparoCliente.Restaurar(jogo));

      Assert.Throws<InvalidOperationException>(() => ReparoCliente.Restaurar(Directory.CreateDirectory(Path.Combine(raiz, "outra")).FullName));
   }

   [Fact]
   public void AplicarRecusaPacoteQueDivergeDoManifestoSemTocarNaPasta()
   {
      string jogo = Pastas.Gerenciada(Path.Combine(raiz, "jogo"));
      File.WriteAllText(Path.Combine(jogo, "init.lua"), "original");
      string[] antes = Directory.GetFiles(jogo, "*", SearchOption.AllDirectories);

      byte[] novo = Encoding.UTF8.GetBytes("novo");
      // Both entries hold "novo", but the manifest lists the hash of "outro" for init.lua, so only
      // one entry matches.
      byte[] zip = Pastas.Zip(new Dictionary<string, byte[]> { ["data/novo.txt"] = novo, ["init.lua"] = novo });
      string manifesto = Pastas.Hash(novo) + "\tdata/novo.txt\n" + Pastas.Hash(Encoding.UTF8.GetBytes("outro")) + "\tinit.lua\n";
      using (ZipArchive pacote = new ZipArchive(new MemoryStream(zip), ZipArchiveMode.Read))
         Assert.Throws<InvalidDataException>(() => ReparoCliente.Aplicar(jogo, pacote, new StringReader(manifesto)));

      // Even the matching entry must not be written: the file list and init.lua stay exactly as
      // before.
      Assert.Equal(antes, Directory.GetFiles(jogo, "*", SearchOption.AllDirectories));
      Assert.Equal("original", File.ReadAllText(Path.Combine(jogo, "init.lua")));
   }

   [Fact]
   public void DestinoRecusaSubirDePasta()
   {
      // Two ".." segments after "data" climb above the root, so Destino must throw.
      Assert.Throws<InvalidDataException>(() => ReparoCliente.Destino(raiz, "data/../../fora.txt"));
   }
}
