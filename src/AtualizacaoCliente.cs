/*
 * Downloads and installs client updates into an installation folder: Aplicar holds the folder lock
 * and runs the catalog update, then the Windows edition update. Each update reads a JSON manifest
 * from Origem and compares its versao with a local version file. When an update is due, it
 * downloads the zip named by the manifest's sha256 and checks its size and hash. It then validates
 * the zip against its tab-separated inventory and hands both to ReparoCliente.Aplicar. A pending
 * marker file is written before any file changes and removed only after the version file is saved,
 * so an interrupted update must be finished later. The edition step needs the atlas version file
 * written by the catalog step, which is why the catalog runs first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class AtualizacaoCliente {
    /// <summary>
    /// Manifest names and the package hash are appended straight to this value, so an override set
    /// in the environment variable must end with a slash.
    /// </summary>
    private static string Origem => Environment.GetEnvironmentVariable("UNIVERSO_ATUALIZACOES") ?? "https://downloads.example/baixar/atualizacoes/";
    private const string VersaoCatalogo = ".universo-catalogo-854";
    private const string CatalogoPendente = ".universo-atualizacao-pendente";
    private const string VersaoAtlas = ".universo-pokedex-854";
    private const string AtlasPendente = ".universo-pokedex-pendente";
    private const string VersaoEdicao = ".universo-edicao-854";
    private const string EdicaoPendente = ".universo-edicao-pendente";
    /// <summary>
    /// 576716800 bytes is 550 MiB; it caps both the manifest's announced package size and each
    /// catalog entry's uncompressed length.
    /// </summary>
    private const long LimitePacote = 576716800L;
    /// <summary>
    /// The order matters: ConferirArquivos requires the inventory to list these paths in exactly
    /// this sequence.
    /// </summary>
    private static readonly string[] Arquivos = {
        "data/things/854/Tibia.dat", "data/things/854/Tibia.spr",
        "data/items/items.xml", "data/items/items.otb"};
    private static readonly string[] ArquivosAtlas = Arquivos.Concat(new[] {
        "modules/game_universo_pokedex/atlas.otmod",
        "modules/game_universo_pokedex/atlas.lua",
        "modules/game_universo_pokedex/atlas.otui"}).ToArray();
    /// <summary>
    /// With redirects off, a 3xx answer is not followed and fails EnsureSuccessStatusCode. Body
    /// reads get their own deadlines through the tokens passed to Copiar.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient(new HttpClientHandler {
        AllowAutoRedirect = false
    }) { Timeout = TimeSpan.FromSeconds(15) };
    internal static void PrepararHttps() {
        // This replaces the process-wide protocol setting with TLS 1.2 alone, not just for this
        // client.
        System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
    }

    /// <summary>
    /// Returns false when ReparoCliente.Gerenciado rejects the folder. Otherwise returns true if
    /// either step applied a package. Both steps run even when the first succeeds. If the first
    /// throws, the second is skipped, and the mutex is still released in finally.
    /// </summary>
    internal static bool Aplicar(string pasta) {
        if (!ReparoCliente.Gerenciado(pasta)) return false;
        PrepararHttps();
        using (var trava = ReparoCliente.ReservarPasta(pasta)) {
            try {
                string limpa = Path.GetFullPath(pasta);
                bool atualizouCatalogo = Atualizar(limpa);
                bool atualizouEdicao = AtualizarEdicao(limpa);
                return atualizouCatalogo || atualizouEdicao;
            } finally {
                trava.ReleaseMutex();
            }
        }
    }

    private static bool Atualizar(string pasta) {
        // A folder that is a junction or symbolic link is refused, so updates land only in a real
        // directory.
        if ((File.GetAttributes(pasta) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Selecione a pasta real da instalação.");
        string estado = Path.Combine(pasta, VersaoCatalogo);
        string emAndamento = Path.Combine(pasta, CatalogoPendente);
        string estadoAtlas = Path.Combine(pasta, VersaoAtlas);
        string atlasPendente = Path.Combine(pasta, AtlasPendente);
        string[] estados = new[] { estado, emAndamento, estadoAtlas, atlasPendente };
        // The marker files must not be links either, since their contents decide whether an update
        // is skipped.
        foreach (string item in estados)
            if (File.Exists(item) && (File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("A versão do catálogo precisa ser um arquivo local.");
        Manifesto release;
        bool usarPokedex;
        // The atlas manifest is preferred. On a 404 the code falls back to the plain manifest,
        // unless an atlas update is pending; then release stays null and the pending check below
        // raises an error. Network failures and timeouts skip the step quietly unless some update
        // is pending.
        try {
            release = LerManifesto("manifesto-atlas.json");
            usarPokedex = release != null;
            if (!usarPokedex && !File.Exists(atlasPendente)) release = LerManifesto("manifesto.json");
        } catch (Exception erro) when (erro is HttpRequestException ||
                                       erro is TaskCanceledException) {
            if (File.Exists(atlasPendente) || File.Exists(emAndamento))
                throw new IOException("Conecte-se ao site para concluir a atualização anterior.", erro);
            return false;
        }
        if (release == null) {
            if (File.Exists(atlasPendente) || File.Exists(emAndamento))
                throw new IOException("A atualização anterior ainda precisa do pacote oficial.");
            return false;
        }
        string arquivoEstado = usarPokedex ? estadoAtlas : estado;
        string arquivoPendente = usarPokedex ? atlasPendente : emAndamento;
        string[] arquivosAlvo = usarPokedex ? ArquivosAtlas : Arquivos;
        long local = 0;
        // A missing or unparsable version file leaves local at 0. Since every accepted manifest
        // has versao above 0, the package is then always applied.
        if (File.Exists(arquivoEstado)) long.TryParse(File.ReadAllText(arquivoEstado), out local);
        bool presentes = arquivosAlvo.All(nome =>
            File.Exists(Path.Combine(pasta, nome)));
        // The step is skipped only if nothing is pending, every target file exists and the version
        // is current. Example: local 5 and versao 5 skip; the same versions with Tibia.spr deleted
        // reinstall the package.
        if (!File.Exists(atlasPendente) && !File.Exists(emAndamento) && presentes &&
                local >= release.versao) return false;
        AplicarPacote(pasta, arquivoEstado, arquivoPendente, release,
            pacote => ConferirArquivos(pacote, arquivosAlvo));
        // The atlas file set includes every catalog file, so a leftover plain-catalog pending
        // marker is cleared once the atlas package is applied.
        if (usarPokedex) File.Delete(emAndamento);
        return true;
    }

    private static bool AtualizarEdicao(string pasta) {
        string estado = ReparoCliente.Destino(pasta, VersaoEdicao);
        string pendente = ReparoCliente.Destino(pasta, EdicaoPendente);
        Manifesto release;
        try {
            release = LerManifesto("manifesto-integrado.json");
        } catch (Exception erro) when (erro is HttpRequestException ||
                                       erro is TaskCanceledException) {
            if (File.Exists(pendente))
                throw new IOException("Conecte-se ao site para concluir a atualização da edição Windows.", erro);
            return false;
        }
        if (release == null) {
            if (File.Exists(pendente))
                throw new IOException("A edição Windows ainda precisa do pacote oficial.");
            return false;
        }
        // The edition manifest must name a positive atlas version, and its package must be at most
        // 16 MiB (16777216 bytes).
        if (release.atlas <= 0 || release.tamanho > 16777216) throw new
            InvalidDataException("Manifesto da edição Windows inválido.");
        string atlas = Path.Combine(pasta, VersaoAtlas);
        long versaoAtlas = 0;
        // The edition waits for the atlas. Example: an atlas file holding 3 against a manifest
        // atlas of 4 returns false, or throws if an edition update is already pending.
        if (!File.Exists(atlas) || !long.TryParse(File.ReadAllText(atlas), out versaoAtlas) ||
                versaoAtlas < release.atlas) {
            if (File.Exists(pendente))
                throw new IOException("Conclua a atualização da Pokédex antes da edição Windows.");
            return false;
        }
        if (!File.Exists(pendente) && File.Exists(estado) &&
                long.TryParse(File.ReadAllText(estado), out long local) &&
                local >= release.versao) return false;
        AplicarPacote(pasta, estado, pendente, release,
            pacote => ConferirEdicao(pasta, pacote));
        return true;
    }

    /// <summary>
    /// conferir validates the opened zip and returns the inventory reader that
    /// ReparoCliente.Aplicar consumes.
    /// </summary>
    private static void AplicarPacote(string pasta, string estado, string emAndamento,
            Manifesto release, Func<ZipArchive, TextReader> conferir) {
        ReparoCliente.ConferirFechado(pasta);
        // The random name and FileMode.CreateNew in Baixar keep each download separate from
        // earlier leftovers.
        string pacote = Path.Combine(pasta,
            ".universo-pacote-" + Guid.NewGuid().ToString("N"));
        try {
            Baixar(release, pacote);
            using var arquivo = File.OpenRead(pacote);
            using var zip = new ZipArchive(arquivo, ZipArchiveMode.Read);
            using (var inventario = conferir(zip)) {
                // The pending marker is written only after validation succeeds, but before any
                // installed file changes.
                File.WriteAllText(emAndamento, release.versao.ToString());
                ReparoCliente.Aplicar(pasta, zip, inventario);
                // The version goes to a temporary file first and is then swapped in with Replace
                // or Move, so the version file is never left half-written.
                string temporario = pacote + ".versao";
                File.WriteAllText(temporario, release.versao.ToString());
                if (File.Exists(estado)) File.Replace(temporario, estado, null);
                else File.Move(temporario, estado);
                File.Delete(emAndamento);
            }
        } finally {
            File.Delete(pacote);
            File.Delete(pacote + ".versao");
        }
    }

    /// <summary>
    /// A case-sensitive whitelist of forward-slash relative paths; arrow images are limited to
    /// arrow-0 through arrow-63.
    /// </summary>
    private static bool ArquivoDaEdicao(string nome) {
        return Regex.IsMatch(nome,
        @"\A(?:data/images/(?:atalhos-universo|pontos-online)\.png|modules/(?:client_background/background\.lua|client_topmenu/topmenu\.(?:lua|otui)|game_interface/gameinterface\.lua|game_(?:hunt_analyzer|loot_depot|online_points|pokemon_guild|pokemon_market|pokemon_tv|pokemon_saga)/[a-zA-Z0-9_-]+\.(?:lua|otui|otmod|png)|game_pokemon_saga/images/(?:[a-zA-Z0-9_-]+\.png|arrows/arrow-(?:[0-5]?[0-9]|6[0-3])\.png)))\z");
    }

    private static TextReader ConferirEdicao(string pasta, ZipArchive pacote) {
        var inventarioEntrada = pacote.GetEntry("edicao.tsv");
        // Limits: an inventory of at most 64 KiB, 2 to 256 entries, names unique when case is
        // ignored, and at most 32 MiB uncompressed in total.
        if (inventarioEntrada == null || inventarioEntrada.Length > 65536 ||
                pacote.Entries.Count < 2 || pacote.Entries.Count > 256 ||
                pacote.Entries.Select(x => x.FullName).Distinct(StringComparer.OrdinalIgnoreCase).Count()
                != pacote.Entries.Count || pacote.Entries.Sum(x => x.Length) > 33554432)
            throw new InvalidDataException("O pacote da edição Windows é inválido.");
        var arquivos = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var aplicar = new List<string>();
        using (var leitor = new StreamReader(inventarioEntrada.Open())) {
            string linha;
            while ((linha = leitor.ReadLine()) != null) {
                var partes = linha.Split('\t');
                // Each line needs three tab-separated columns: the new uppercase hash, a
                // whitelisted path listed only once, and either '-' or another uppercase hash. Any
                // blank line fails this check.
                if (partes.Length != 3 || !Regex.IsMatch(partes[0], @"\A[0-9A-F]{64}\z") ||
                        !ArquivoDaEdicao(partes[1]) || !arquivos.Add(partes[1]) ||
                        !Regex.IsMatch(partes[2], @"\A(?:-|[0-9A-F]{64})\z"))
                    throw new InvalidDataException("O inventário da edição Windows é inválido.");
                var entrada = pacote.GetEntry(partes[1]);
                if (entrada == null || entrada.Length <= 0 || entrada.Length > 8388608)
                    throw new InvalidDataException("Um arquivo da edição Windows está ausente ou incompleto.");
                string destino = ReparoCliente.Destino(pasta, partes[1]);
                // An existing file that already has the new hash is skipped. One matching the
                // third column is replaced. Any other content stops the update and leaves the file
                // as it is.
                if (File.Exists(destino)) {
                    string local = ReparoCliente.HashArquivo(destino);
                    if (local == partes[0]) continue;
                    if (local != partes[2])
                        throw new IOException("A edição Windows encontrou uma versão diferente de " +
                            partes[1] + ". O arquivo local foi preservado.");
                }
                // Only files that still need writing are passed on, as hash, tab, path.
                aplicar.Add(partes[0] + "\t" + partes[1]);
            }
        }
        // Every entry except edicao.tsv must be listed. Example: 3 inventory lines allow exactly 4
        // entries.
        if (arquivos.Count + 1 != pacote.Entries.Count)
            throw new InvalidDataException("O pacote contém arquivos que não pertencem à edição Windows.");
        return new StringReader(string.Join("\n", aplicar));
    }

    private static Manifesto LerManifesto(string nome) {
        using var resposta = Http.GetAsync(Origem + nome,
            HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        // A 404 means no manifest is published and yields null. Other non-success codes throw
        // HttpRequestException.
        if (resposta.StatusCode == HttpStatusCode.NotFound) return null;
        resposta.EnsureSuccessStatusCode();
        using var dados = resposta.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        using var texto = new MemoryStream();
        using var prazo = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        // The manifest body is capped at 8192 bytes and must arrive within 15 seconds.
        Copiar(dados, texto, 8192, prazo.Token);
        var release = new JavaScriptSerializer().Deserialize<Manifesto>(
            System.Text.Encoding.UTF8.GetString(texto.ToArray()));
        // The sha256 must be 64 lowercase hex characters, matching the form Baixar computes.
        if (release == null || release.versao <= 0 || release.tamanho <= 0 ||
                release.tamanho > LimitePacote ||
                !Regex.IsMatch(release.sha256 ?? "", @"\A[0-9a-f]{64}\z"))
            throw new InvalidDataException("Manifesto de atualização inválido.");
        return release;
    }

    /// <summary>
    /// Throws as soon as the running total passes limite, before writing that chunk. Example:
    /// limite 8192 and a 9000-byte body fail on the first read.
    /// </summary>
    private static void Copiar(Stream dados, Stream destino, long limite,
            CancellationToken token) {
        var buffer = new byte[131072];
        long total = 0;
        int lido;
        while ((lido = dados.ReadAsync(buffer, 0, buffer.Length, token)
                    .GetAwaiter().GetResult()) > 0) {
            total += lido;
            if (total > limite) throw new InvalidDataException("O download excedeu o tamanho anunciado.");
            destino.Write(buffer, 0, lido);
        }
    }

    private static void Baixar(Manifesto release, string pacote) {
        using var resposta = Http.GetAsync(Origem + release.sha256 + ".zip",
            HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult();
        resposta.EnsureSuccessStatusCode();
        using var dados = resposta.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
        using var arquivo = System.IO.File.Open(pacote, FileMode.CreateNew,
            FileAccess.ReadWrite, FileShare.None);
        using var prazo = new CancellationTokenSource(TimeSpan.FromMinutes(8));
        using var sha = SHA256.Create();
        // Copiar stops anything longer than tamanho; a shorter body is caught by the length check
        // below.
        Copiar(dados, arquivo, release.tamanho, prazo.Token);
        // The hash is computed over the whole file from its start, after the copy has left the
        // position at the end.
        arquivo.Position = 0;
        string hash = BitConverter.ToString(sha.ComputeHash(arquivo)).Replace("-", "").ToLowerInvariant();
        if (arquivo.Length != release.tamanho || hash != release.sha256)
            throw new InvalidDataException("O pacote baixado não confere com o manifesto oficial.");
    }

    private static TextReader ConferirArquivos(ZipArchive pacote, string[] arquivos) {
        var inventario = pacote.GetEntry("arquivos.tsv");
        // The inventory must be at most 4096 bytes, and the zip must hold exactly the target files
        // plus arquivos.tsv.
        if (inventario == null || inventario.Length > 4096 ||
                pacote.Entries.Count != arquivos.Length + 1)
            throw new InvalidDataException("O pacote do catálogo está incompleto.");
        string[] linhas;
        using (var leitor = new StreamReader(inventario.Open()))
            linhas = leitor.ReadToEnd().Split(new[] { '\r', '\n' },
                StringSplitOptions.RemoveEmptyEntries);
        string[] listados = linhas.Select(linha => {
            var parte = linha.Split('\t');
            if (parte.Length != 2 ||
                    !Regex.IsMatch(parte[0], @"\A[0-9A-F]{64}\z"))
                throw new InvalidDataException("Um hash de atualização está inválido.");
            return parte[1];
        }).ToArray();
        // Entry names must be unique when compared ordinally, and each entry, including the
        // inventory, must be 1 byte to LimitePacote long.
        if (!listados.SequenceEqual(arquivos) ||
                pacote.Entries.Select(x => x.FullName).Distinct().Count() != pacote.Entries.Count ||
                pacote.Entries.Any(arquivo => (arquivo.FullName != "arquivos.tsv" &&
                    !arquivos.Contains(arquivo.FullName)) ||
                    arquivo.Length <= 0 || arquivo.Length > LimitePacote))
            throw new InvalidDataException("O pacote contém arquivos fora do catálogo 8.54.");
        // The validated lines are returned in the same hash, tab, path form that ConferirEdicao
        // produces.
        return new StringReader(string.Join("\n", linhas));
    }

    /// <summary>
    /// JavaScriptSerializer fills these properties from JSON keys with the same lowercase names. A
    /// missing key leaves 0 or null, which fails the checks in LerManifesto and AtualizarEdicao.
    /// </summary>
    public sealed class Manifesto {
        public long versao { get; set; }
        public long tamanho { get; set; }
        public string sha256 { get; set; }
        public long atlas { get; set; }
    }
}
