/*
 * Tests AtualizacaoCliente.Aplicar end to end over HTTP. Each instance gets a fresh temporary
 * root, serves its "servidor" subfolder from a local HTTP server, and points UNIVERSO_ATUALIZACOES
 * at that server. It also creates a managed game folder. Tests publish zip packages and JSON
 * manifests into the served folder, then call Aplicar on the game folder and check its files and
 * marker files. The environment variable is process-wide, so Dispose clears it after stopping the
 * server.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

public sealed class AtualizacaoClienteTestes : IDisposable
{
   private static readonly string[] Catalogo =
   {
      "data/things/854/Tibia.dat", "data/things/854/Tibia.spr", "data/items/items.xml", "data/items/items.otb"
   };
   private static readonly string[] Pokedex = Catalogo.Concat(new[]
   {
      "modules/game_universo_pokedex/atlas.otmod", "modules/game_universo_pokedex/atlas.lua", "modules/game_universo_pokedex/atlas.otui"
   }).ToArray();
   private const string ArquivoEdicao = "modules/game_pokemon_tv/tv.lua";

   private readonly string raiz = Pastas.Nova();
   private readonly string publicados;
   private readonly ServidorAtualizacao servidor;
   private readonly string jogo;

   public AtualizacaoClienteTestes()
   {
      publicados = Directory.CreateDirectory(Path.Combine(raiz, "servidor")).FullName;
      servidor = new ServidorAtualizacao(publicados);
      Environment.SetEnvironmentVariable("UNIVERSO_ATUALIZACOES", servidor.Endereco);
      jogo = Pastas.Gerenciada(Path.Combine(raiz, "jogo"));
   }

   public void Dispose()
   {
      servidor.Dispose();
      Environment.SetEnvironmentVariable("UNIVERSO_ATUALIZACOES", null);
      Directory.Delete(raiz, true);
   }

   private static byte[] Texto(string texto) => Encoding.UTF8.GetBytes(texto);

   // Publica um pacote com seu inventário e o manifesto que o anuncia.
   private void Publicar(string manifesto, long versao, string inventario, IDictionary<string, byte[]> arquivos,
                         Func<string, string> linha, long atlas = 0, bool hashErrado = false)
   {
      // Inventory lines are "<uppercase SHA-256 of the content>\t<linha(name)>", joined with "\n",
      // so linha controls every column after the hash.
      string lista = String.Join("\n", arquivos.Select(arquivo => Pastas.Hash(arquivo.Value) + "\t" + linha(arquivo.Key)));
      // The inventory is prepended, so it becomes the package's first zip entry, stored under the
      // name given in inventario.
      byte[] pacote = Pastas.Zip(arquivos.Prepend(new KeyValuePair<string, byte[]>(inventario, Texto(lista))));
      // With hashErrado, the manifest advertises the hash of "outro" instead of the package's
      // hash, so the downloaded package can never match it.
      string sha256 = (hashErrado ? Pastas.Hash(Texto("outro")) : Pastas.Hash(pacote)).ToLowerInvariant();
      // The package is stored as "<lowercase sha256>.zip", and the served file name matches the
      // hash the manifest advertises.
      File.WriteAllBytes(Path.Combine(publicados, sha256 + ".zip"), pacote);
      // The manifest's tamanho is the package's byte length, and atlas is written as a plain
      // number.
      File.WriteAllText(Path.Combine(publicados, manifesto),
         $"{{\"versao\":{versao},\"tamanho\":{pacote.Length},\"sha256\":\"{sha256}\",\"atlas\":{atlas}}}");
   }

   /// <summary>
   /// Catalog packages are always version 1 with inventory arquivos.tsv. Each file contains
   /// "conteúdo de &lt;name&gt;", and each inventory line holds only the hash and the name.
   /// </summary>
   private void PublicarCatalogo(string manifesto, string[] nomes, bool hashErrado = false) =>
      Publicar(manifesto, 1, "arquivos.tsv", nomes.ToDictionary(nome => nome, nome => Texto("conteúdo de " + nome)),
               nome => nome, hashErrado: hashErrado);

   private string Local(string nome) => Path.Combine(jogo, nome);

   [Fact]
   public void CatalogoInstalaUmaVezERestauraOQueFalta()
   {
      PublicarCatalogo("manifesto.json", Catalogo);

      Assert.True(AtualizacaoCliente.Aplicar(jogo));
      Assert.All(Catalogo, nome => Assert.Equal("conteúdo de " + nome, File.ReadAllText(Local(nome))));
      // The catalog marker holds the installed version, here "1".
      Assert.Equal("1", File.ReadAllText(Local(".universo-catalogo-854")));
      // A second run with nothing changed is expected to return false.
      Assert.False(AtualizacaoCliente.Aplicar(jogo));

      // Deleting one installed file makes the next run return true again and put the file back.
      File.Delete(Local(Catalogo[1]));
      Assert.True(AtualizacaoCliente.Aplicar(jogo));
      Assert.True(File.Exists(Local(Catalogo[1])));
   }

   [Fact]
   public void PokedexEEdicaoWindowsPreservamArquivoLocalDiferente()
   {
      PublicarCatalogo("manifesto-atlas.json", Pokedex);
      // Edition inventory lines carry a third column: "-" for version 1, and the hash of "tv 1"
      // for version 2.
      Publicar("manifesto-integrado.json", 1, "edicao.tsv", new Dictionary<string, byte[]> { [ArquivoEdicao] = Texto("tv 1") },
               nome => nome + "\t-", atlas: 1);

      Assert.True(AtualizacaoCliente.Aplicar(jogo));
      Assert.All(Pokedex, nome => Assert.True(File.Exists(Local(nome))));
      Assert.Equal("1", File.ReadAllText(Local(".universo-pokedex-854")));
      Assert.Equal("tv 1", File.ReadAllText(Local(ArquivoEdicao)));

      // The player's edit makes the local file differ from the hash that version 2 expects.
      // Aplicar is expected to throw IOException and leave the edit untouched.
      File.WriteAllText(Local(ArquivoEdicao), "tv do jogador");
      Publicar("manifesto-integrado.json", 2, "edicao.tsv", new Dictionary<string, byte[]> { [ArquivoEdicao] = Texto("tv 2") },
               nome => nome + "\t" + Pastas.Hash(Texto("tv 1")), atlas: 1);
      Assert.Throws<IOException>(() => AtualizacaoCliente.Aplicar(jogo));
      Assert.Equal("tv do jogador", File.ReadAllText(Local(ArquivoEdicao)));
   }

   [Fact]
   public void FalhasNaoAlteramAInstalacao()
   {
      PublicarCatalogo("manifesto.json", Catalogo, hashErrado: true);
      Assert.Throws<InvalidDataException>(() => AtualizacaoCliente.Aplicar(jogo));
      // After a package hash mismatch, the game folder still holds only the managed marker.
      Assert.Equal(new[] { Local(ReparoCliente.Marcador) }, Directory.GetFileSystemEntries(jogo));

      servidor.Dispose();
      // With the server stopped, a plain run returns false instead of throwing.
      Assert.False(AtualizacaoCliente.Aplicar(jogo));
      // With the pending-update marker present, the same unreachable server makes Aplicar throw
      // IOException.
      File.WriteAllText(Local(".universo-atualizacao-pendente"), "1");
      Assert.Throws<IOException>(() => AtualizacaoCliente.Aplicar(jogo));

      // A folder without the managed marker yields false.
      Assert.False(AtualizacaoCliente.Aplicar(Directory.CreateDirectory(Path.Combine(raiz, "outra")).FullName));
   }
}
