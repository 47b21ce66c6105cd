using System.IO.Pipes;

namespace Gallaro.Core.Services;

/// <summary>
/// Single-instance por aplicação e por usuário: um mutex nomeado marca a posse e um named pipe
/// recebe pedidos de ativação enviados por novas instâncias.
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly Mutex _mutex;
    private readonly string _pipeName;
    private CancellationTokenSource? _listenCts;

    private SingleInstance(Mutex mutex, string name)
    {
        _mutex = mutex;
        _pipeName = PipeNameFor(name);
    }

    /// <summary>Tenta adquirir a posse desta instância. Retorna null se outra já existe.</summary>
    public static SingleInstance? TryAcquire(string name)
    {
        // initiallyOwned is false, so ownership is marked by the mutex name existing, not by
        // holding it; it lasts as long as this handle stays open.
        var mutex = new Mutex(false, MutexNameFor(name), out var createdNew);
        if (!createdNew)
        {
            mutex.Dispose();
            return null;
        }
        return new SingleInstance(mutex, name);
    }

    /// <summary>Verdadeiro se já existe uma instância desta app (mutex do usuário aberto por outro).</summary>
    public static bool IsRunning(string name)
    {
        // Only existence is tested; the handle is closed at once so this check never keeps the
        // name alive itself.
        if (Mutex.TryOpenExisting(MutexNameFor(name), out var mutex))
        {
            mutex.Dispose();
            return true;
        }
        return false;
    }

    /// <summary>Aguarda a instância atual encerrar, até o tempo limite. True se encerrou a tempo.</summary>
    public static bool WaitUntilNotRunning(string name, TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (IsRunning(name))
        {
            // Polls every 250 ms and blocks the calling thread; a zero timeout gives a single
            // check.
            if (DateTime.UtcNow >= deadline)
                return false;
            Thread.Sleep(250);
        }
        return true;
    }

    /// <summary>Envia um pedido de ativação ao processo já rodando. Retorna false se não há ouvinte.</summary>
    public static bool SignalActivate(string name, int timeoutMs = 1500)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", PipeNameFor(name), PipeDirection.Out);
            // Throws TimeoutException when nobody is listening, and the catch below reports that
            // as false.
            client.Connect(timeoutMs);
            client.WriteByte(1);
            client.Flush();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Escuta pedidos de ativação enviados por novas instâncias e invoca a ação.</summary>
    public void ListenForActivation(Action onActivate)
    {
        // Calling this again cancels the previous listener, so only one loop serves the pipe.
        _listenCts?.Cancel();
        _listenCts = new CancellationTokenSource();
        var token = _listenCts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // maxNumberOfServerInstances is 1 and the server is recreated after each
                    // request, so activations are handled one at a time.
                    await using var server = new NamedPipeServerStream(
                        _pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token);

                    var buffer = new byte[1];
                    // The byte's value is ignored; any connection counts as an activation.
                    await server.ReadAsync(buffer, token);

                    onActivate();
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch
                {
                    // Erro pontual no pipe: aguarda um pouco antes de recriar o ouvinte.
                    try { await Task.Delay(500, token); }
                    catch (OperationCanceledException) { break; }
                }
            }
        }, token);
    }

    public void Dispose()
    {
        _listenCts?.Cancel();
        _listenCts?.Dispose();
        _mutex.Dispose();
    }

    private static string MutexNameFor(string name) => name + "." + SafeUser() + ".Instance";
    private static string PipeNameFor(string name) => name + "." + SafeUser() + ".Activate";

    // Win32 não aceita alguns separadores em nomes de kernel object.
    private static string SafeUser()
    {
        var user = Environment.UserName;
        var safe = new System.Text.StringBuilder(user.Length);
        foreach (var ch in user)
            safe.Append(char.IsLetterOrDigit(ch) ? ch : '_');
        // Falls back to "user" so an empty user name still gives a usable, non-empty object name.
        return safe.Length > 0 ? safe.ToString() : "user";
    }
}
