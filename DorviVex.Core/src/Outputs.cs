namespace DorviVex.Core
{
    /// <summary>Diagnostic verbosity.</summary>
    public enum LogLevel { Debug, Info, Warning, Error }

    public interface IModuleSink
    {
        void Send(string module, string payload);
    }

    /// <summary>Anything that can put DMX universes on the wire.</summary>
    public interface IDmxOutput : System.IDisposable
    {
        void SendDmx(int universe, byte[] data, int length = 512);
        string Description { get; }
    }
}
