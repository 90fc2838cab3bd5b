namespace PelteVo;

/// <summary>No .NET Framework nada gera este inicializador: estilos visuais e renderização de texto GDI+.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        System.Windows.Forms.Application.EnableVisualStyles();
        System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
    }
}
