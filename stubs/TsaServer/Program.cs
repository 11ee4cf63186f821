// Stand-in for an RFC 3161 time-stamp authority, so that PdfSign.TSA can be pointed at a server on
// this machine. It answers each POSTed TimeStampReq with the TimeStampResp that BouncyCastle makes,
// signed with the key and certificate of a PKCS#12 file, optionally behind Basic authentication.
// Usage: mono TsaServer.exe http://127.0.0.1:PORT/ tsa.pfx password [user userpassword]
using System;
using System.IO;
using System.Net;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Utilities.Collections;
using Org.BouncyCastle.X509;

class TsaServer {
    static int Main(string[] args) {
        if (args.Length != 3 && args.Length != 5) {
            Console.Error.WriteLine("usage: TsaServer.exe <url prefix> <tsa.pfx> <password> [user userpassword]");
            return 2;
        }
        Pkcs12Store store = new Pkcs12StoreBuilder().Build();
        using (FileStream pfx = File.OpenRead(args[1])) store.Load(pfx, args[2].ToCharArray());
        string alias = null;
        foreach (string name in store.Aliases) if (store.IsKeyEntry(name)) alias = name;
        AsymmetricKeyParameter key = store.GetKey(alias).Key;
        X509Certificate cert = store.GetCertificate(alias).Certificate;

        TimeStampTokenGenerator tokens = new TimeStampTokenGenerator(key, cert, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
        tokens.SetCertificates(CollectionUtilities.CreateStore(new X509Certificate[] { cert }));
        TimeStampResponseGenerator responses = new TimeStampResponseGenerator(tokens, TspAlgorithms.Allowed);
        string credentials = args.Length == 5 ? "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(args[3] + ":" + args[4])) : null;

        HttpListener listener = new HttpListener();
        listener.Prefixes.Add(args[0]);
        listener.Start();
        Console.WriteLine("Listening on " + args[0]);
        long serial = 0;
        while (true) {
            HttpListenerContext context = listener.GetContext();
            HttpListenerResponse response = context.Response;
            try {
                if (credentials != null && context.Request.Headers["Authorization"] != credentials) {
                    response.StatusCode = 401;
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"tsa\"");
                    continue;
                }
                MemoryStream body = new MemoryStream();
                context.Request.InputStream.CopyTo(body);
                TimeStampRequest request = new TimeStampRequest(body.ToArray());
                byte[] reply = responses.Generate(request, BigInteger.ValueOf(++serial), DateTime.UtcNow).GetEncoded();
                response.ContentType = "application/timestamp-reply";
                response.OutputStream.Write(reply, 0, reply.Length);
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                response.StatusCode = 400;
            } finally {
                response.Close();
            }
        }
    }
}
