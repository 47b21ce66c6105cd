/*
 * Carries one progress snapshot for the UI, with raw byte counts and speed that two computed
 * properties render as 1024-based display strings.
 */
namespace Gallaro.Core.Models;

/// <summary>
/// Relatório de progresso do updater para integração com UI (ProgressBar/Labels).
/// </summary>
public class UpdateProgressReport
{
    public UpdateStage Stage { get; set; }

    public string Message { get; set; } = string.Empty;

    public double Percentage { get; set; }

    public long BytesReceived { get; set; }

    public long TotalBytesToReceive { get; set; }

    public double SpeedBytesPerSecond { get; set; }

    public string SpeedFormatted
    {
        get
        {
            if (SpeedBytesPerSecond < 1024)
            {
                return $"{SpeedBytesPerSecond:F0} B/s";
            }
            // Example: 1536 B/s skips the first branch and shows as 1.5 KB/s, while 2097152 B/s
            // falls through to 2.00 MB/s.
            if (SpeedBytesPerSecond < 1024 * 1024)
            {
                return $"{SpeedBytesPerSecond / 1024.0:F1} KB/s";
            }
            return $"{SpeedBytesPerSecond / (1024.0 * 1024.0):F2} MB/s";
        }
    }

    public string ProgressFormatted
    {
        get
        {
            // A zero or negative total is treated as unknown, so only the received amount is
            // shown.
            if (TotalBytesToReceive <= 0)
            {
                return $"{BytesReceived / (1024.0 * 1024.0):F1} MB";
            }
            return $"{BytesReceived / (1024.0 * 1024.0):F1} MB / {TotalBytesToReceive / (1024.0 * 1024.0):F1} MB";
        }
    }
}
