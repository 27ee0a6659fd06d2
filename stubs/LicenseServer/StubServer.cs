// SKELETON (issue 6)
namespace LicenseServer;

public sealed class StubServer(string dataDir) : IDisposable
{
    public string DataDir { get; } = dataDir;
    public void Start(string prefix) { }
    public bool MarkPaid(int paymentId) => throw new NotImplementedException();
    public void Dispose() { }
}
