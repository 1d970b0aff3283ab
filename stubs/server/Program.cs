// 村务管理系统服务端的替身（stand-in）：命令行入口。用法：mono TalviraStub.exe [端口=8899] [数据目录=./stub-data]
using System;
using System.Threading;

namespace TalviraStub
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8899;
            string dir = args.Length > 1 ? args[1] : "stub-data";
            Server.Start(port, dir);
            Console.WriteLine("村务管理系统服务端替身已启动：http://127.0.0.1:" + port + "/  数据目录：" + Db.Dir);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
