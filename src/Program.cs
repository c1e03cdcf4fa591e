using System.Threading;

namespace MolaArcade;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // İlk argüman bir URL şeması geri çağrısıdır: çalışan örnek de alabilsin diye saklanır.
        if (args.Length > 0) UrlScheme.Put(args[0]);

        // Bir örnek zaten çalışıyorsa onu uyandırıp çıkılır.
        if (EventWaitHandle.TryOpenExisting(@"Local\MolaArcade.Show", out var running))
        {
            running.Set();
            running.Dispose();
            return;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new TrayApp());
    }
}
