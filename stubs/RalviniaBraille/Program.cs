// 메인 앱의 단순 대역(stand-in): 실행될 때마다 자기 옆의 started.log에 한 줄을 덧붙이고 끝난다.
using System;
using System.IO;

internal static class Program
{
    private static void Main(string[] args)
    {
        var log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.log");
        File.AppendAllText(log, DateTime.Now.ToString("o") + " " + string.Join(" ", args) + Environment.NewLine);
    }
}
