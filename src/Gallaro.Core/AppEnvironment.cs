namespace Gallaro.Core;

public static class AppEnvironment
{
#if DEBUG
    public static bool IsDevelopment => true;
#else
    public static bool IsDevelopment => false;
#endif

    public static bool IsProduction => !IsDevelopment;

    public static string EnvironmentName =>
        IsDevelopment ? "Development" : "Production";
}
