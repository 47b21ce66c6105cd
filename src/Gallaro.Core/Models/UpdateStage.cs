namespace Gallaro.Core.Models;

/// <summary>
/// Estágios de uma tentativa de atualização do launcher desktop pelo updater.
/// </summary>
public enum UpdateStage
{
    /// <summary>Verificando versão disponível (rede/manifesto).</summary>
    Checking = 0,

    /// <summary>Baixando o pacote de atualização.</summary>
    Downloading = 1,

    /// <summary>Extraindo/validando os arquivos baixados.</summary>
    Extracting = 2,

    /// <summary>Atualização aplicada com sucesso.</summary>
    Completed = 3,

    /// <summary>A atualização falhou.</summary>
    Failed = 4,

    /// <summary>Nenhuma atualização necessária.</summary>
    UpToDate = 5
}
