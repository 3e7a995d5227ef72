// Stand-in for the internet: one HTTPS proxy on 127.0.0.1 that answers CONNECT for any host and speaks TLS as that
// host, with certificates from a CA made at start. Behind it: the web service (getStudentData, run on SQLite databases
// loaded from <folder>/<strDb>.sql) and, for every other host, the files of <folder>/www/<host>/.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Xml;
using Microsoft.Data.Sqlite;

namespace RenraLio.Internet
{
    public class Internet
    {
        public const string ServiceUrl = "https://ws.schoolportal.example/AndroidService.asmx";
        public int LatestVersion = 15;
        readonly string folder;
        readonly X509Certificate2 authority;
        readonly ConcurrentDictionary<string, X509Certificate2> certificates = new ConcurrentDictionary<string, X509Certificate2>();
        readonly Dictionary<string, SqliteConnection> databases = new Dictionary<string, SqliteConnection>();
        readonly TcpListener listener;

        // Internet [FOLDER] [PORT] [CA_PATH]
        public static void Main(string[] args)
        {
            var internet = new Internet(args.Length > 0 ? args[0] : "sample", args.Length > 1 ? int.Parse(args[1]) : 8877, args.Length > 2 ? args[2] : "ca.pem");
            Console.WriteLine($"proxy on 127.0.0.1:{internet.Port}");
            Task.Delay(-1).Wait();
        }

        public Internet(string folder, int port, string caPath)
        {
            this.folder = folder;
            foreach (var file in Directory.GetFiles(folder, "*.sql"))
            {
                var database = new SqliteConnection("Data Source=:memory:");
                database.Open();
                new SqliteCommand(File.ReadAllText(file), database).ExecuteNonQuery();
                databases[Path.GetFileNameWithoutExtension(file)] = database;
            }
            var request = new CertificateRequest("CN=RenraLio stand-in CA", ECDsa.Create(), HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign, true));
            authority = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(1));
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            File.WriteAllText(caPath, authority.ExportCertificatePem());
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => Serve(client));
                }
            });
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        X509Certificate2 Certificate(string host) => certificates.GetOrAdd(host, name =>
        {
            var key = ECDsa.Create();
            var request = new CertificateRequest("CN=" + name, key, HashAlgorithmName.SHA256);
            var names = new SubjectAlternativeNameBuilder();
            names.AddDnsName(name);
            request.CertificateExtensions.Add(names.Build());
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var certificate = request.Create(authority, authority.NotBefore, authority.NotAfter, RandomNumberGenerator.GetBytes(8));
            return certificate.CopyWithPrivateKey(key);
        });

        void Serve(TcpClient client)
        {
            using (client)
            {
                Stream stream = client.GetStream();
                var head = ReadHead(stream);
                var connect = Regex.Match(head, "^CONNECT ([^: ]+)");
                if (!connect.Success)
                    return;
                var host = connect.Groups[1].Value;
                Write(stream, "HTTP/1.1 200 Connection Established\r\n\r\n");
                var tls = new SslStream(stream);
                // The proxy ends the client's TLS itself, using a certificate made for that host;
                // a real HTTPS proxy only relays the CONNECT tunnel to the host.
                tls.AuthenticateAsServer(Certificate(host));
                head = ReadHead(tls);
                var length = Regex.Match(head, "Content-Length: *(\\d+)", RegexOptions.IgnoreCase);
                // Only a Content-Length body is read; a chunked request body, which HTTP/1.1
                // servers must accept, is not handled here.
                var body = new byte[length.Success ? int.Parse(length.Groups[1].Value) : 0];
                tls.ReadExactly(body);
                var (status, type, content) = Answer(new Uri("https://" + host + head.Split(' ')[1]), Encoding.UTF8.GetString(body));
                Write(tls, $"HTTP/1.1 {status}\r\nContent-Type: {type}\r\nContent-Length: {content.Length}\r\nConnection: close\r\n\r\n");
                tls.Write(content);
            }
        }

        static string ReadHead(Stream stream)
        {
            var head = new StringBuilder();
            for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = stream.ReadByte()) >= 0;)
                head.Append((char)b);
            return head.ToString();
        }

        static void Write(Stream stream, string text) => stream.Write(Encoding.UTF8.GetBytes(text));

        (string, string, byte[]) Answer(Uri uri, string body)
        {
            if (uri.GetLeftPart(UriPartial.Path).Equals(ServiceUrl, StringComparison.OrdinalIgnoreCase))
                return Service(body);
            var path = uri.AbsolutePath.EndsWith("/download.ashx", StringComparison.OrdinalIgnoreCase)
                ? HttpUtility.ParseQueryString(uri.Query)["file"] ?? ""
                : Uri.UnescapeDataString(uri.AbsolutePath);
            var file = Path.Combine(folder, "www", uri.Host, path == "/" ? "index.html" : path.TrimStart('/'));
            // Every file found is sent as text/html whatever its kind, unlike a web server, which
            // sets the type from the file's extension.
            return File.Exists(file) ? ("200 OK", "text/html", File.ReadAllBytes(file)) : ("404 Not Found", "text/plain", Encoding.UTF8.GetBytes("Not found"));
        }

        // getStudentData(strInput, strDb, intVersion) of the SOAP 1.2 web service.
        (string, string, byte[]) Service(string body)
        {
            var request = new XmlDocument();
            request.LoadXml(body);
            string Field(string name) => request.GetElementsByTagName(name)[0].InnerText;
            string result;
            if (int.Parse(Field("intVersion")) < LatestVersion)
                result = "Latest Version is available, Please Update";
            else if (!databases.TryGetValue(Field("strDb"), out var database))
                result = "Your Server is down";
            else
            {
                try
                {
                    lock (database)
                        result = Query(database, Field("strInput"));
                }
                catch (SqliteException e)
                {
                    return ("500 Internal Server Error", "text/plain", Encoding.UTF8.GetBytes(e.Message));
                }
            }
            return ("200 OK", "application/soap+xml; charset=utf-8", Encoding.UTF8.GetBytes(
                "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\"><soap:Body>" +
                "<getStudentDataResponse xmlns=\"http://ws.schoolportal.example/\"><getStudentDataResult>" + SecurityElement.Escape(result) +
                "</getStudentDataResult></getStudentDataResponse></soap:Body></soap:Envelope>"));
        }

        // The rows as {"Table":[{column: value, ...}]}, the shape that Newtonsoft gives a DataSet.
        static string Query(SqliteConnection database, string sql)
        {
            using var command = database.CreateCommand();
            command.CommandText = sql;
            using var reader = command.ExecuteReader();
            var rows = new List<Dictionary<string, object>>();
            while (reader.Read())
                rows.Add(Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i)));
            return JsonSerializer.Serialize(new { Table = rows });
        }
    }
}
