// The start of the app on the stand-in phone: the network stand-in on the port that HTTPS_PROXY names,
// then the phone, the app, and a console that prints the screen and takes typed commands (or a script
// on standard input). An optional argument is a link shared to the app, as Android's share sheet gives it.
using Device;

var proxy = Environment.GetEnvironmentVariable("HTTPS_PROXY");
var caFile = Environment.GetEnvironmentVariable("SSL_CERT_FILE");
if (string.IsNullOrEmpty(proxy) || string.IsNullOrEmpty(caFile))
{
    Console.Error.WriteLine("Set HTTPS_PROXY=http://127.0.0.1:PORT and SSL_CERT_FILE=<CA file> (dotnet run sets both from Properties/launchSettings.json).");
    return 1;
}
var dataDir = Environment.GetEnvironmentVariable("PHONE_DATA") ?? Path.Combine(Environment.CurrentDirectory, ".phone");
Web.Network.Start(new Uri(proxy).Port, caFile, Path.Combine(dataDir, "web"));
var phone = new Phone(dataDir);
phone.Start(args.FirstOrDefault());
phone.Do("show");
Console.WriteLine("(type help for the commands)");
string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    if (!line.TrimStart().StartsWith('#'))
        phone.Do(line);
}
phone.Do("sleep");
return 0;
