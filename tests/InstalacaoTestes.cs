/*
 * Tests Instalacao: locating the client folder, saving a chosen folder, checking the executable,
 * and launching. The constructor points XDG_DATA_HOME into the temporary root, so
 * LocalApplicationData, and with it the saved preferences, resolve under that root.
 */
using System;
using System.IO;
using Xunit;

public sealed class InstalacaoTestes : IDisposable
{
   private readonly string raiz = Pastas.Nova();

   public InstalacaoTestes()
   {
      Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(raiz, "perfil"));
   }

   public void Dispose()
   {
      Directory.Delete(raiz, true);
   }

   [Fact]
   public void EncontraAPastaClienteEPrefereAEscolhaSalva()
   {
      string baseLauncher = Path.Combine(raiz, "launcher");
      string cliente = Pastas.Completa(Path.Combine(baseLauncher, "Cliente"));
      // With no saved choice, the "Cliente" subfolder of the launcher base is expected.
      Assert.Equal(cliente, new Instalacao(baseLauncher).Pasta);

      string escolhida = Pastas.Completa(Path.Combine(raiz, "escolhida"));
      string preferencias = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UniversoPokemonLauncher");
      // Guards against writing into the real user profile if the XDG_DATA_HOME redirection did not
      // take effect.
      Assert.StartsWith(raiz, preferencias);
      Directory.CreateDirectory(preferencias);
      // The saved choice is the path in cliente.txt followed by a newline, and it wins over the
      // launcher's own folder.
      File.WriteAllText(Path.Combine(preferencias, "cliente.txt"), escolhida + Environment.NewLine);
      Assert.Equal(escolhida, new Instalacao(baseLauncher).Pasta);
   }

   [Fact]
   public void SelecionarGuardaUmaInstalacaoERecusaOutraPasta()
   {
      string escolhida = Pastas.Completa(Path.Combine(raiz, "escolhida"));
      new Instalacao(Path.Combine(raiz, "a")).Selecionar(escolhida);
      // The choice persists across instances with different launcher bases.
      Assert.Equal(escolhida, new Instalacao(Path.Combine(raiz, "b")).Pasta);

      string vazia = Directory.CreateDirectory(Path.Combine(raiz, "vazia")).FullName;
      // An empty folder is refused.
      Assert.Throws<InvalidOperationException>(() => new Instalacao(raiz).Selecionar(vazia));
   }

   [Fact]
   public void ConferirExecutavelRecusaOutroClienteESemPasta()
   {
      // A complete layout holding the test build's Cliente.exe is still expected to fail the
      // executable check.
      Assert.False(Instalacao.ConferirExecutavel(Pastas.Completa(Path.Combine(raiz, "jogo"))));
      Assert.Throws<DirectoryNotFoundException>(() => Instalacao.ConferirExecutavel(null));
   }

   [Fact]
   public void IniciarAbreOClienteSoNumaInstalacaoCompleta()
   {
      string jogo = Pastas.Completa(Path.Combine(raiz, "jogo"));
      // The launched process must exit within 30 seconds and leave cliente-iniciado.txt in the
      // game folder.
      using (System.Diagnostics.Process cliente = Instalacao.Iniciar(jogo))
         Assert.True(cliente.WaitForExit(30000));
      Assert.True(File.Exists(Path.Combine(jogo, "cliente-iniciado.txt")));

      Assert.Throws<DirectoryNotFoundException>(() => Instalacao.Iniciar(Path.Combine(raiz, "vazia")));

      // A complete layout that also carries the managed marker is not considered Completa.
      string gerenciada = Pastas.Gerenciada(Pastas.Completa(Path.Combine(raiz, "gerenciada")));
      Assert.False(Instalacao.Completa(gerenciada));
   }
}
