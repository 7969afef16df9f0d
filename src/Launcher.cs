/*
 * Program entry point: sets up HTTPS, finds the client folder and builds the window. With capture
 * arguments it renders a capture and exits; otherwise it runs the WPF application.
 */
using System;
using System.Windows;

internal static class Launcher
{
   [STAThread]
   private static int Main(string[] args)
   {
      AtualizacaoCliente.PrepararHttps();
      Application app = new Application();
      try
      {
         Instalacao instalacao = new Instalacao(AppDomain.CurrentDomain.BaseDirectory);
         Janela janela = new Janela(instalacao);
         if (CapturaSolicitada(args))
         {
            // args[1] is the output path, and "--captura-4k" turns on the 4K flag.
            janela.Capturar(args[1], args[0] == "--captura-4k");
            return 0;
         }
         return app.Run(janela.Window);
      }
      catch (Exception erro)
      {
         // In capture mode, failures go to "<output>.erro.txt" instead of a dialog, and the exit
         // code is 1.
         if (CapturaSolicitada(args))
            System.IO.File.WriteAllText(args[1] + ".erro.txt", erro.ToString());
         else
            MessageBox.Show(erro.Message, "Universo Pokémon", MessageBoxButton.OK, MessageBoxImage.Error);
         return 1;
      }
   }

   private static bool CapturaSolicitada(string[] args)
   {
      return args.Length == 2 && (args[0] == "--captura" || args[0] == "--captura-4k");
   }
}
