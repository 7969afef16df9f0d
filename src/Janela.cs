/*
 * Builds a launcher window from an embedded XAML resource and wires its buttons to choosing the
 * game folder, checking the executable, repairing local files and starting the game client. Each
 * long operation sets the shared ocupado flag, refreshes the controls through AtualizarInstalacao,
 * runs its work with Task.Run and clears the flag before writing a result to the status area. The
 * started client Process is held in cliente, and while it or an operation is active the folder and
 * action buttons stay disabled. Capturar renders the window surface to a PNG file.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

internal sealed class Janela
{
    private readonly Instalacao instalacao;
    private readonly Button jogar;
    private readonly Button pasta;
    private readonly Button verificar;
    private readonly Button reparar;
    private readonly TextBlock situacao;
    private readonly TextBlock detalhe;
    private readonly Ellipse indicador;
    /// <summary>
    /// Game process started by Jogar; it stays non-null until its Exited handler clears it on the
    /// UI thread.
    /// </summary>
    private Process? cliente;
    /// <summary>
    /// True while an operation is awaiting; it disables the action buttons and makes the Closing
    /// handler cancel.
    /// </summary>
    private bool ocupado;

    internal Janela(Instalacao instalacao)
    {
        this.instalacao = instalacao;

        Assembly assembly = Assembly.GetExecutingAssembly();

        // The XAML has to be loaded first, because every Elemento lookup searches the name scope
        // of this Window.
        using (System.IO.Stream acervo = assembly.GetManifestResourceStream("Janela.xaml")!)
            Window = (Window)System.Windows.Markup.XamlReader.Load(acervo);

        Elemento<Image>("Floresta").Source = CarregarImagem(assembly, "Floresta.png");
        Window.Icon = CarregarImagem(assembly, "Icone.png");

        using (System.IO.Stream acervoMarca = assembly.GetManifestResourceStream("Marca.xaml")!)
            Elemento<Image>("Marca").Source = (DrawingImage)System.Windows.Markup.XamlReader.Load(acervoMarca);

        Novidades novidades = new(Elemento<ItemsControl>("Noticias"), Elemento<Button>("AtualizarNoticias"), Elemento<TextBlock>("EstadoNoticias"), assembly);
        Window.Loaded += async (_, _) => await novidades.Atualizar();

        jogar = Elemento<Button>("Jogar");
        pasta = Elemento<Button>("Pasta");
        verificar = Elemento<Button>("Verificar");
        reparar = Elemento<Button>("Reparar");
        situacao = Elemento<TextBlock>("Situacao");
        detalhe = Elemento<TextBlock>("Detalhe");
        indicador = Elemento<Ellipse>("Indicador");

        Elemento<Button>("Minimizar").Click += (_, _) => Window.WindowState = WindowState.Minimized;
        Elemento<Button>("Fechar").Click += (_, _) => Window.Close();
        Elemento<Border>("BarraTitulo").MouseLeftButtonDown += (_, _) => Window.DragMove();
        pasta.Click += (_, _) => SelecionarPasta();
        verificar.Click += async (_, _) => await Verificar();
        reparar.Click += async (_, _) => await Reparar();
        jogar.Click += async (_, _) => await Jogar();
        // Closing is refused only while an operation runs; a running game alone does not keep the
        // window open.
        Window.Closing += (_, evento) => evento.Cancel = ocupado;
        // Disposing releases only this launcher's Process handle and does not end the game.
        Window.Closed += (_, _) => cliente?.Dispose();
        AtualizarInstalacao();
    }

    /// <summary>
    /// OnLoad caching reads the whole stream during EndInit, so the stream can be disposed on
    /// return; Freeze makes the bitmap immutable.
    /// </summary>
    private static BitmapImage CarregarImagem(Assembly assembly, string recurso)
    {
        using System.IO.Stream acervo = assembly.GetManifestResourceStream(recurso)!;
        BitmapImage imagem = new();
        imagem.BeginInit();
        imagem.StreamSource = acervo;
        imagem.CacheOption = BitmapCacheOption.OnLoad;
        imagem.EndInit();
        imagem.Freeze();
        return imagem;
    }

    internal Window Window { get; private set; }
    /// <summary>
    /// A missing name gives null from FindName, and the cast succeeds, so the failure shows up
    /// later on first use; a name bound to another element type throws InvalidCastException here.
    /// </summary>
    private T Elemento<T>(string nome) where T : FrameworkElement => (T)Window.FindName(nome);

    private void Status(string titulo, string informacao, bool alerta = false)
    {
        situacao.Text = titulo;
        detalhe.Text = informacao;
        detalhe.ToolTip = informacao;
        // The first colour is used for warnings and the second for normal states.
        indicador.Fill = new SolidColorBrush(
            alerta ? Color.FromRgb(235, 187, 108) : Color.FromRgb(172, 201, 131));
    }

    /// <summary>
    /// Recomputes button states and writes a default status, so callers that want their own message
    /// call Status after this method. The branches are checked in order: a complete folder always
    /// wins, and a managed folder without the Tibia.dat/Tibia.spr catalogue reports that before the
    /// generic incomplete message.
    /// </summary>
    private void AtualizarInstalacao()
    {
        bool completa = Instalacao.Completa(instalacao.Pasta);
        bool gerenciada = ReparoCliente.Gerenciado(instalacao.Pasta);
        bool disponivel = cliente == null && !ocupado;
        jogar.IsEnabled = completa && disponivel;
        verificar.IsEnabled = completa && disponivel;
        reparar.IsEnabled = gerenciada && disponivel;
        reparar.Visibility = gerenciada ? Visibility.Visible : Visibility.Collapsed;
        pasta.IsEnabled = disponivel;
        if (completa) Status("Instalação encontrada", "Cliente 8.54 · Windows", false);
        else if (gerenciada && !Instalacao.CatalogoDisponivel(instalacao.Pasta)) Status("Catálogo 8.54 incompleto", "A instalação precisa dos arquivos Tibia.dat e Tibia.spr.", true);
        else if (gerenciada) Status("Instalação incompleta", "Use Reparar para restaurar os arquivos essenciais.", true);
        else Status("Selecione uma instalação", "Use Pasta do jogo para localizar o Cliente.exe.", true);
    }

    private void SelecionarPasta()
    {
        Microsoft.Win32.OpenFileDialog selecionar = new()
        {
            Title = "Localizar a instalação do Universo Pokémon",
            FileName = "Cliente.exe",
            Filter = "Instalação do jogo|Cliente.exe;" + ReparoCliente.Marcador,
            CheckFileExists = true,
            InitialDirectory = instalacao.Pasta ?? string.Empty
        };
        // Cancelling the dialog leaves the current selection and status untouched.
        if (selecionar.ShowDialog(Window) != true) return;

        try
        {
            string arquivo = System.IO.Path.GetFileName(selecionar.FileName);
            // The dialog filter does not stop the user from typing another name, so the file name
            // is checked again here and rejected through the catch below.
            if (!arquivo.Equals("Cliente.exe", StringComparison.OrdinalIgnoreCase)
                && !arquivo.Equals(ReparoCliente.Marcador, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Escolha Cliente.exe ou " + ReparoCliente.Marcador + ".");

            // Only the folder is kept, so picking either accepted file selects the same
            // installation.
            instalacao.Selecionar(System.IO.Path.GetDirectoryName(selecionar.FileName));
            AtualizarInstalacao();
        }
        catch (Exception erro) when
            (erro is System.IO.IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            Status("Confira a pasta escolhida", erro.Message, true);
        }
    }

    private async System.Threading.Tasks.Task Reparar()
    {
        ocupado = true;
        AtualizarInstalacao();
        Status("Reparo local em andamento", "Verificando os arquivos essenciais da edição 8.54.");
        try
        {
            // The await resumes on the UI thread, so the controls can be updated directly
            // afterwards. Example: a count of 3 yields "3 arquivos essenciais restaurados."
            int restaurados = await System.Threading.Tasks.Task.Run(() => ReparoCliente.Restaurar(instalacao.Pasta));
            ocupado = false;
            AtualizarInstalacao();
            string resultado = restaurados == 0
                ? "Os arquivos essenciais conferem com a versão de referência."
                : restaurados == 1 ? "1 arquivo essencial restaurado." : $"{restaurados} arquivos essenciais restaurados.";
            // A finished repair is still shown as a warning when the catalogue files are absent.
            if (Instalacao.CatalogoDisponivel(instalacao.Pasta)) Status("Reparo concluído", resultado);
            else Status("Reparo concluído · catálogo pendente", resultado, true);
        }
        catch (Exception erro) when
            (erro is System.IO.IOException or UnauthorizedAccessException
             or InvalidOperationException or System.IO.InvalidDataException)
        {
            ocupado = false;
            AtualizarInstalacao();
            Status("Reparo interrompido", erro.Message, true);
        }
    }

    internal void Capturar(string caminho, bool ultraHd)
    {
        Border superficie = Elemento<Border>("Superficie");
        // In ultra-HD mode the layout is done at 1200×675 logical units and rendered at 3840×2160
        // pixels. This gives 96·3840/1200 = 307.2 DPI on both axes, a uniform 3.2× scale.
        // Otherwise the surface is rendered at the window size at 96 DPI.
        Size tamanho = ultraHd ? new Size(1200, 675) : new Size(Window.Width, Window.Height);
        // Measure, Arrange and UpdateLayout force a layout pass at the chosen size before
        // rendering.
        superficie.Measure(tamanho);
        superficie.Arrange(new Rect(tamanho));
        superficie.UpdateLayout();
        int largura = ultraHd ? 3840 : (int)tamanho.Width;
        int altura = ultraHd ? 2160 : (int)tamanho.Height;
        RenderTargetBitmap imagem = new(largura, altura, 96d * largura / tamanho.Width, 96d * altura / tamanho.Height, PixelFormats.Pbgra32);
        imagem.Render(superficie);
        PngBitmapEncoder saida = new();
        saida.Frames.Add(BitmapFrame.Create(imagem));
        using System.IO.FileStream arquivo = System.IO.File.Create(caminho);
        // File.Create replaces an existing file at the path.
        saida.Save(arquivo);
    }

    private async System.Threading.Tasks.Task Verificar()
    {
        ocupado = true;
        AtualizarInstalacao();
        Status("Verificando o executável", "Comparando o SHA-256 com o cliente 8.54 do projeto.");
        try
        {
            bool correto = await System.Threading.Tasks.Task.Run(() => Instalacao.ConferirExecutavel(instalacao.Pasta));
            ocupado = false;
            AtualizarInstalacao();
            if (correto) Status("Executável verificado", "Identidade do Cliente.exe 8.54 confirmada.");
            else Status("Executável diferente da referência", "Confira a versão de Cliente.exe na pasta selecionada.", true);
        }
        catch (Exception erro) when
            (erro is System.IO.IOException or UnauthorizedAccessException)
        {
            ocupado = false;
            AtualizarInstalacao();
            Status("Verificação interrompida", erro.Message, true);
        }
    }

    private async System.Threading.Tasks.Task Jogar()
    {
        // Guards against re-entry, such as a second click arriving before the buttons are
        // disabled.
        if (cliente != null || ocupado) return;
        ocupado = true;
        AtualizarInstalacao();
        Status("Conferindo atualização", "Verificando a versão publicada para o cliente 8.54.");
        try
        {
            // The update runs before launch, so if Aplicar throws the game is not started.
            bool atualizado = await System.Threading.Tasks.Task.Run(() => AtualizacaoCliente.Aplicar(instalacao.Pasta));
            cliente = Instalacao.Iniciar(instalacao.Pasta);
            ocupado = false;
            AtualizarInstalacao();
            Status("Jogo aberto", atualizado ? "Catálogo 8.54 atualizado pelo launcher." : "Cliente 8.54 · Windows");
            // The local copy lets the handler check that cliente still refers to this same
            // process, so a stale Exited event leaves a newer client alone.
            Process processo = cliente;
            // Exited is raised off the UI thread, so the handler is queued on the Dispatcher
            // before it touches fields and controls.
            processo.Exited += (_, _) => Window.Dispatcher.BeginInvoke(new Action(() =>
            {
                if (cliente != processo) return;
                processo.Dispose();
                cliente = null;
                AtualizarInstalacao();
            }));
            processo.EnableRaisingEvents = true;
        }
        catch (Exception erro)
        {
            ocupado = false;
            AtualizarInstalacao();
            // Every exception first resets ocupado and the buttons. Types outside this list are
            // then rethrown instead of being shown as a status message.
            if (!(erro is System.IO.IOException or System.ComponentModel.Win32Exception
                  or InvalidOperationException or UnauthorizedAccessException or System.IO.InvalidDataException
                  or HttpRequestException or System.Threading.Tasks.TaskCanceledException)) throw;
            Status("Falha ao abrir o jogo", erro.Message, true);
        }
    }
}
