// Runs the split service through TCAConnection.OpenConnection(target), where target is a DSN
// (TCP) or the tunnel's URL (HTTP), and prints the count and the rows.
// Run: mono example/bin/Debug/net48/TcaExample.exe TARGET "TEXT"
using System;
using com.Evvavio.TCA;

namespace TcaExample
{
	class Program
	{
		static void Main(string[] args)
		{
			TCAConnection con = TCAConnection.OpenConnection(args[0]);
			TCAService svc = con.Service("split");
			// TCP maps the declared names to the server's slots; HTTP takes the counts.
			svc.DeclareParamNo(ParamUsage.IN, 1);
			svc.DeclareParam("text", 0, ParamUsage.IN);
			svc.DeclareParamNo(ParamUsage.OUT, 1);
			svc.DeclareParam("count", 0, ParamUsage.OUT);
			svc.DeclareParamNo(ParamUsage.RSET, 2);
			svc.DeclareParam("pos", 0, ParamUsage.RSET);
			svc.DeclareParam("word", 1, ParamUsage.RSET);
			svc.setInputStr(0, args.Length > 1 ? args[1] : "");
			svc.Execute();
			Console.WriteLine("count: " + svc.getOutputStr(0));
			while (svc.More())
				Console.WriteLine(svc.getResultStr(0) + " " + svc.getResultStr(1));
			con.Disconnect();
		}
	}
}
