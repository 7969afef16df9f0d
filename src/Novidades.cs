/*
 * Shows a list of news items in a WPF ItemsControl and keeps a status line beside a refresh
 * button. The constructor fills the list from an embedded JSON copy, and each button click calls
 * Atualizar, which downloads a fresh list over HTTP. Both sources pass through Ler, which throws
 * unless the whole payload is valid, so the displayed list is only ever replaced by a fully
 * checked one. A single static HttpClient serves every instance; it does not follow redirects,
 * times out after 7 seconds and caps the response buffer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Controls;

// Mantém a vitrine pública consistente no início e após uma atualização manual.
internal sealed class Novidades {
    /// <summary>
    /// Shape of one JSON item; Ler requires all three properties to be non-blank and within their
    /// length limits.
    /// </summary>
    public sealed class Noticia {
        public string Categoria { get; set; }
        public string Titulo { get; set; }
        public string Resumo { get; set; }
    }
    /// <summary>
    /// 32768 bytes bounds both the HTTP response buffer and the serializer's MaxJsonLength.
    /// </summary>
    private const int LimiteBytes = 32768;
    private static readonly HttpClient http;
    private readonly ItemsControl lista;
    private readonly Button atualizar;
    private readonly TextBlock estado;
    /// <summary>
    /// Stays null until the first successful refresh; the failure path uses it to choose its status
    /// message.
    /// </summary>
    private DateTime? ultimaAtualizacao;

    static Novidades() {
        // With redirects off, only a response from the requested address itself is accepted.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(7),
            MaxResponseContentBufferSize = LimiteBytes };
    }

    internal Novidades(ItemsControl lista, Button atualizar, TextBlock estado, Assembly launcher) {
        this.lista = lista;
        this.atualizar = atualizar;
        this.estado = estado;
        // The embedded copy gives the list content before any network call; an invalid embedded
        // file throws out of the constructor, because nothing here catches it.
        using (Stream recurso = launcher.GetManifestResourceStream("Novidades.json"))
        using (var leitor = new StreamReader(recurso)) lista.ItemsSource = Ler(leitor.ReadToEnd());
        estado.Text = "Exibindo novidades salvas";
        atualizar.Click += async (remetente, argumento) => await Atualizar();
    }

    internal async Task Atualizar() {
        // The button stays disabled for the whole refresh, so a second call made meanwhile returns
        // without doing anything.
        if (!atualizar.IsEnabled) return;
        atualizar.IsEnabled = false;
        estado.Text = "Atualizando…";
        try {
            using (var pedido = new HttpRequestMessage(HttpMethod.Get,
                "https://portal-do-jogo.example/novidades.json")) {
                pedido.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
                using (var resposta = await http.SendAsync(pedido)) {
                    resposta.EnsureSuccessStatusCode();
                    // Ler runs before the assignment, so a rejected payload throws and the
                    // previous list stays on screen.
                    lista.ItemsSource = Ler(await resposta.Content.ReadAsStringAsync());
                    ultimaAtualizacao = DateTime.Now;
                }
            }
            // A refresh finishing at 14:05 shows "Atualizado às 14:05".
            estado.Text = "Atualizado às " + ultimaAtualizacao.Value.ToString("HH:mm");
        } catch (Exception erro) when (erro is HttpRequestException || erro is TaskCanceledException ||
            erro is IOException || erro is InvalidDataException || erro is ArgumentException ||
            erro is InvalidOperationException) {
            // The current list is kept; the status names the last successful refresh time, or
            // falls back to the saved-list text if there has been none.
            estado.Text = ultimaAtualizacao.HasValue ? "Última atualização às " +
                ultimaAtualizacao.Value.ToString("HH:mm") : "Exibindo novidades salvas";
        } finally { atualizar.IsEnabled = true; }
    }

    /// <summary>
    /// Accepts 1 to 20 items with nesting up to 8 levels; one bad item rejects the whole list
    /// rather than dropping that item.
    /// </summary>
    private static IList<Noticia> Ler(string json) {
        var serializador = new JavaScriptSerializer { MaxJsonLength = LimiteBytes, RecursionLimit = 8 };
        var itens = serializador.Deserialize<List<Noticia>>(json);
        // A JSON null, an empty array or 21 items all land here.
        if (itens == null || itens.Count == 0 || itens.Count > 20) throw new InvalidDataException("Lista de novidades inválida.");
        foreach (var item in itens)
            if (item == null || !Valido(item.Categoria, 55) || !Valido(item.Titulo, 100) ||
                !Valido(item.Resumo, 360)) throw new InvalidDataException("Novidade inválida.");
        return itens;
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only text; the limit is inclusive and counted in UTF-16
    /// chars, so 55 chars passes for a category and 56 fails.
    /// </summary>
    private static bool Valido(string texto, int limite) {
        return !string.IsNullOrWhiteSpace(texto) && texto.Length <= limite;
    }
}
