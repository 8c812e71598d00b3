namespace Obsalin.Shared;

/// <summary>
/// Identidade do programa: nome, versão e tipo de build.
/// </summary>
public static class AppInfo
{
    public const string ProductName = "Obsalin Suporte";

    // Três partes ("1.0.0"), válida como token de User-Agent.
    public static readonly string Version = typeof(AppInfo).Assembly.GetName().Version!.ToString(3);

#if DEBUG
    public static readonly bool IsTestBuild = true;
#else
    public static readonly bool IsTestBuild = false;
#endif

    public static string BuildLabel => "v" + Version + (IsTestBuild ? " (teste)" : "");

    // Lida a cada pedido; nenhuma chave fica no código.
    public static string ClientKey => Environment.GetEnvironmentVariable("OBSALIN_CLIENT_KEY") ?? "";
}
