/*
 * Console host: reads Port from appSettings, starts WCFService printing its startup log, and
 * closes it when Enter is pressed. int.Parse throws if Port is missing or not a number.
 */
using PosServer.Service;
using System;
using System.Configuration;

namespace PosServer
{
    class Program
    {
        static void Main(string[] args)
        {
            WCFService service = new WCFService(int.Parse(ConfigurationManager.AppSettings["Port"]));
            service.mOnStarted = delegate(string log)
            {
                Console.WriteLine(log);
            };
            service.Start();
            Console.WriteLine("按回车键停止服务");
            Console.ReadLine();
            service.Close();
        }
    }
}
