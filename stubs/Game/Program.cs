// Stand-in for the game executable (re/recomp/out_v111/mnr.exe): prints the arguments and the MNR_
// switches it was started with, asks the launcher's ticket helper (MNR_NP_HELPER) for a sign-in
// ticket as the game does when it goes online, and exits with the code in MNR_STUB_EXIT (0 without).
using System.Collections;

Console.WriteLine("args: " + string.Join(" ", args));
foreach (var e in Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
             .Where(e => ((string)e.Key).StartsWith("MNR_")).OrderBy(e => (string)e.Key, StringComparer.Ordinal))
    Console.WriteLine($"{e.Key}={e.Value}");

var helper = Environment.GetEnvironmentVariable("MNR_NP_HELPER");
if (!string.IsNullOrEmpty(helper))
{
    using var http = new HttpClient();
    var r = http.GetAsync($"http://{helper}/ticket?service=UP9000-BCUS98167_00&cookie=").Result;
    Console.WriteLine($"ticket: {(int)r.StatusCode} {r.Content.ReadAsStringAsync().Result}");
}
return int.TryParse(Environment.GetEnvironmentVariable("MNR_STUB_EXIT"), out int code) ? code : 0;
