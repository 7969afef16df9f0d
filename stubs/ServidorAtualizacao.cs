// Stand-in for the update server of AtualizacaoCliente, which can't be had here: on HttpListener at 127.0.0.1
// and a free port, it serves the files of one folder by their names and answers 404 for any other.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

internal sealed class ServidorAtualizacao : IDisposable {
    private readonly HttpListener ouvinte = new HttpListener();
    private readonly string pasta;

    internal ServidorAtualizacao(string pasta) {
        this.pasta = pasta;
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        Endereco = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
        livre.Stop();
        ouvinte.Prefixes.Add(Endereco);
        ouvinte.Start();
        Task.Run(Atender);
    }

    internal string Endereco { get; }

    private async Task Atender() {
        while (true) {
            HttpListenerContext contexto;
            try { contexto = await ouvinte.GetContextAsync(); }
            catch (Exception erro) when (erro is HttpListenerException || erro is ObjectDisposedException) { return; }
            string arquivo = Path.Combine(pasta, Path.GetFileName(contexto.Request.Url.AbsolutePath));
            if (File.Exists(arquivo)) {
                byte[] dados = File.ReadAllBytes(arquivo);
                contexto.Response.ContentLength64 = dados.Length;
                contexto.Response.OutputStream.Write(dados, 0, dados.Length);
            } else contexto.Response.StatusCode = 404;
            contexto.Response.Close();
        }
    }

    public void Dispose() => ouvinte.Close();
}
