using System.Runtime.InteropServices;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

// The stand-ins share their native state across the process: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

internal static class Http
{
    public static async Task<JObject> PostJson(this HttpClient client, string path, object? body = null)
    {
        // A null body is sent as an empty JSON object, so endpoints that read a JSON body get an
        // empty one rather than null.
        var content = new StringContent(JsonConvert.SerializeObject(body ?? new { }), Encoding.UTF8, "application/json");
        var response = await client.PostAsync(path, content);
        // Any non-success status throws. Tests that expect "success": false rely on the service
        // answering those with a success status and the error in the body.
        response.EnsureSuccessStatusCode();
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    // A POST as a browser page of that origin sends it.
    public static Task<HttpResponseMessage> PostFrom(this HttpClient client, string origin, string path)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path);
        request.Headers.Add("Origin", origin);
        return client.SendAsync(request);
    }

    public static async Task<JObject> GetJson(this HttpClient client, string path)
    {
        return JObject.Parse(await client.GetStringAsync(path));
    }

    // Settings the native stand-ins read from the process environment.
    [DllImport("libc", EntryPoint = "setenv")]
    private static extern int SetEnv(string name, string value, int overwrite);

    public static void SetNativeSetting(string name, string value) => SetEnv(name, value, 1);
}
