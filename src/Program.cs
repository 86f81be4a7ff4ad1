using System;
using System.Linq;

using System.Security.Cryptography.X509Certificates;         //for verification and information display
using System.Net;                                          //for ServicePointManager
using System.Net.Security;                                 //for SslPolicyErrors
using System.IO;                                           //for command-line display

namespace chkssl {
	class Program {
		static string opt_url = "";
		static int opt_port = 443;
		static bool opt_showCertDetails = false;
		static bool opt_showChain = false;
		static bool opt_showRaw = false;
		static bool opt_checkRevoke = false;


		static void Main(string[] args) {
			// Registered before the request so the callback sees the chain the server presents and
			// produces all of the report and the exit status.
			ServicePointManager.ServerCertificateValidationCallback +=
				ServerCertificateValidationCallback;


			for (int i = 0; i < args.Count(); i++) {

				// Every argument overwrites the host, so the last argument on the line is taken as
				// the host; a flag or port number placed last becomes the host.
				opt_url = args[i];

				if (args[i] == "-p" || args[i] == "--port" || args[i] == "/p" || args[i] == "/port") {
					try {
						// The value after the port flag is parsed here; when the flag is last,
						// args[i + 1] throws and lands in the same abort path with exit code 2.
						opt_port = Convert.ToInt32(args[i + 1]);
					} catch {
						Console.WriteLine("Invalid port specification, aborting...");
						Environment.Exit(2);
					}
				}

				if (args[i] == "-x" || args[i] == "--check-revoke" || args[i] == "/x" || args[i] == "/check-revoke") {
					opt_checkRevoke = true;
				}

				if (args[i] == "-d" || args[i] == "--details" || args[i] == "/d" || args[i] == "/details") {
					opt_showCertDetails = true;
				}

				if (args[i] == "-c" || args[i] == "--chain" || args[i] == "/c" || args[i] == "/chain") {
					opt_showChain = true;
				}

				if (args[i] == "-r" || args[i] == "--raw" || args[i] == "/r" || args[i] == "/raw") {
					opt_showRaw = true;
				}

				if (args[i] == "-a" || args[i] == "--all" || args[i] == "/a" || args[i] == "/all") {
					opt_showChain = true;
					opt_showCertDetails = true;
				}

				if (args[i] == "-h" || args[i] == "--help" || args[i] == "/h" || args[i] == "/help" || args[i] == "/?" || args[i] == "-?") {
					ShowHelp();
					Environment.Exit(0);
				}

				if (args[i] == "-v" || args[i] == "--version" || args[i] == "/v" || args[i] == "/version") {
					ShowVersion();
					Environment.Exit(0);
				}

			}


			// With no arguments the loop never runs, so the host stays empty; help is printed and
			// the exit code is 1.
			if (opt_url == "") {
				ShowHelp();
				Environment.Exit(1);
			}

			opt_url = opt_url.Replace("https://", "");

			// The port is always appended, so a host argument that already carries ":port" or a
			// path ends up with a second colon or with the port after the path.
			// A host that can't be resolved or reached, or a URI that can't be made, prints the
			// error and exits with 1.
			try {
				var request = WebRequest.Create("https://" + opt_url + ":" + opt_port);

				request.GetResponse();
			} catch (Exception e) {
				Console.WriteLine(e.Message);
				Environment.Exit(1);
			}

		} //main






		static void ShowHelp() {

			string aBuff;

			//https://docs.microsoft.com/en-us/dotnet/articles/csharp/language-reference/keywords/verbatim-string-literals
			aBuff = @"Usage: chkssl [-d] [-c] [-r] [-p PORT] host
Flags:
    -p : Specify tcp port, default is 443
    -a : Turns on all the extra output (except raw)
    -d : Include more details about the certificate
    -c : Include all certificates in the chain
    -r : Dump the raw certificate
    -x : Check for certificate revocation (default off)
    -v : Show version information
    -h : Show this help

chkssl.exe by Sam Tooler
Please see http://www.toolauthor.example/projects/ for updates.
";

			Console.WriteLine(aBuff);

		}



		static void ShowVersion() {

			string aBuff;


			aBuff = @"chkssl.exe 0.2 Jun 26 2016

chkssl.exe by Sam Tooler
Please see http://www.toolauthor.example/projects/ for updates.

";

			Console.WriteLine(aBuff);
		}




		//taken largely from https://msdn.microsoft.com/en-us/library/system.security.cryptography.x509certificates.x509chain(v=vs.110).aspx
		static bool CustomVerify(X509Certificate2 X2) {
			X509Chain xChain = new X509Chain();
			// Revocation lookups go online only with the revocation option; otherwise expiry and
			// trust are checked without revocation.
			if (opt_checkRevoke) {
				xChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
			} else {
				xChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			}
			xChain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
			// Validity is judged against the local clock at run time.
			xChain.ChainPolicy.VerificationTime = DateTime.Now;
			xChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;

			bool Status = false;
			try {
				// A chain that fails to build returns false; an exception is printed and also
				// counts as invalid.
				Status = xChain.Build(X2);
			} catch (Exception e) {
				Console.WriteLine(e.ToString());
			}

			return Status;
		}



		//diff to print any error
		static void CustomVerifyErrText(X509Certificate2 X2) {
			X509Chain xChain = new X509Chain();
			if (opt_checkRevoke) {
				xChain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
			} else {
				xChain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
			}
			xChain.ChainPolicy.RevocationFlag = X509RevocationFlag.EntireChain;
			xChain.ChainPolicy.VerificationTime = DateTime.Now;
			xChain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;


			bool Status = false;
			try {
				Status = xChain.Build(X2);
				if (!Status) {
					foreach (X509ChainStatus xStatus in xChain.ChainStatus) {
						Console.WriteLine(string.Format("Chain error: {0} {1}",
						xStatus.Status, xStatus.StatusInformation));
					}
				}
			} catch (Exception e) {
				Console.WriteLine(e.ToString());
			}
		}





		static bool FormatCertificate(X509Certificate2 X2, bool nameMatch) {

			bool pass = false;

			string headerFormat = "{0,-8} {1,-23} {2,-23} {3}";
			Console.WriteLine(headerFormat, "Status", "Start Date", "Expires", "Days Left");
			string certFormat = "{0,-8} {1,-23} {2,-23} {3}";
			Console.WriteLine(certFormat, "-------", "-----------------------", "----------------------", "---------");

			bool X2Status = CustomVerify(X2) && nameMatch;

			if (X2Status) {
				Console.Write("VALID    ");
				pass = true;
			} else {
				Console.Write("INVALID  ");
				pass = false;
			}

			// Days left are whole days from local midnight today to the expiry time, rounded; for
			// example, expiry at 18:00 in 10 days gives Convert.ToInt32(10.75) = 11. An expired
			// certificate shows a negative number.
			Console.Write("{0,-23} {1,-23} {2,9}",
				X2.NotBefore, X2.NotAfter, Convert.ToInt32((X2.NotAfter - DateTime.Today).TotalDays));
			Console.WriteLine("\n");

			if (!X2Status) {
				CustomVerifyErrText(X2);
			}

			if (!nameMatch) {
				Console.WriteLine("Policy error: " + SslPolicyErrors.RemoteCertificateNameMismatch);
			}

			if (opt_showCertDetails) {
				Console.WriteLine("{0,-9} {1}", "Subject:", X2.SubjectName.Name);
				Console.WriteLine("{0,-9} {1}", "Issuer:", X2.IssuerName.Name);
				Console.WriteLine("{0,-9} {1}", "Serial:", X2.GetSerialNumberString());
				Console.WriteLine("{0,-9} {1}", "Version:", X2.Version);
				Console.WriteLine("{0,-9} {1}", "Format:", X2.GetFormat());
				Console.WriteLine("{0,-9} {1}", "Hash:", X2.GetCertHashString());
				Console.WriteLine("\n");
				Console.WriteLine("{0,-20} {1} {2} {3}",
					"Key Algorithm:", X2.GetKeyAlgorithm(), "Parameters:", X2.GetKeyAlgorithmParametersString());

				Console.WriteLine("{0,-20} {1}", "Signature Algorithm:", X2.SignatureAlgorithm.FriendlyName);
				Console.WriteLine("\n");

			}


			if (opt_showRaw) {
				Console.WriteLine("Raw Cert:");
				Console.WriteLine("---------");
				Console.WriteLine(X2.GetRawCertDataString());
				Console.WriteLine("---------");
				Console.WriteLine("\n");
			}

			return pass;

		}


		static bool ServerCertificateValidationCallback(
		   Object sender,
		   X509Certificate certificate,
		   X509Chain chain,
		   SslPolicyErrors sslPolicyErrors
		) {

			Console.WriteLine("SSL check run on: " + DateTime.Now.ToString());
			Console.WriteLine("\n");


			X509Certificate2 X2;

			bool pass = true;
			bool certstatus = false;
			// Element 0 is the server's own certificate, the only one that must match the host; without
			// the chain option the loop stops after it, so the exit code reflects only the leaf.
			for (int i = 0; i < chain.ChainElements.Count; i++) {

				// X2 is made anew from each chain element's raw data.
				X2 = new X509Certificate2(chain.ChainElements[i].Certificate.GetRawCertData());
				certstatus = FormatCertificate(X2, i > 0 || (sslPolicyErrors & SslPolicyErrors.RemoteCertificateNameMismatch) == 0);
				if(!certstatus) {
					pass = false;
				}


				if (!opt_showChain) {
					break;
				}

			}


			// The process exits from inside the TLS handshake callback, so GetResponse in Main
			// never returns and the exit code comes from here: 0 when every printed certificate
			// built a valid chain and the leaf matches the host, 1 otherwise.
			if(pass) {
				Environment.Exit(0);
			} else {
				Environment.Exit(1);
			}


			return true;
		}


	} //main class
} //main namespace
