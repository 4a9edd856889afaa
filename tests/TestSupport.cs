using System.Net;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EvbeFen.BilingualManager.Tests;

/// <summary>
/// Gives each test its own folder and points AppPaths's override at it, so the stores and the
/// update folder land there; the tests run one at a time because the override is process-wide.
/// </summary>
public abstract class TempFolderTest : IDisposable
{
    protected readonly string Root = Directory.CreateTempSubdirectory("evbefen-tests-").FullName;

    protected TempFolderTest() => Environment.SetEnvironmentVariable("EVBEFEN_LOCALAPPDATA_OVERRIDE", Root);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("EVBEFEN_LOCALAPPDATA_OVERRIDE", null);
        Directory.Delete(Root, recursive: true);
    }

    internal static ProductConfiguration LoadProduct() =>
        ProductConfiguration.Load(Path.Combine(AppContext.BaseDirectory, "product.json"));
}

/// <summary>Stands for the device's SMBIOS.</summary>
internal sealed class FixedComponents(params (string Key, string Value)[] components) : IDeviceComponentProvider
{
    public IReadOnlyDictionary<string, string> GetComponents() => components.ToDictionary(pair => pair.Key, pair => pair.Value);
}

/// <summary>Stands for an outside service: answers each request with the given function and counts them.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
{
    internal int Requests { get; private set; }

    internal static StubHandler Json(HttpStatusCode status, string json) =>
        new(_ => new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") });

    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        Requests++;
        return Task.FromResult(respond(request));
    }
}
