/*
 * Starts TwojEpitExample on a free loopback port and plays its one client. The test sends a
 * request whose NIPPESEL is empty and checks the exact reply text. It then expects the example to
 * close the connection and exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Tests
{
    public class TwojEpitTests
    {
        [Fact]
        public void AnswersARequestInSegmentsWithoutNipPeselWith401AndEnds()
        {
            // Binding port 0 lets the system pick a free port. It is released at once so the
            // example can listen on it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Process example = Process.Start(new ProcessStartInfo("mono", "TwojEpitExample.exe " + port)
            {
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
                UseShellExecute = false,
            });
            try
            {
                TcpClient client = new TcpClient();
                // A refused connection is retried every 300 ms. At i = 100 the filter no longer
                // catches, so after about 100 × 300 ms = 30 s the SocketException fails the test.
                for (int i = 0; !client.Connected; i++)
                {
                    try
                    {
                        client.Connect(IPAddress.Loopback, port);
                    }
                    catch (SocketException) when (i < 100)
                    {
                        Thread.Sleep(300);
                    }
                }
                using (NetworkStream stream = client.GetStream())
                {
                    byte[] request = Encoding.UTF8.GetBytes("<data><podatnikInput><NIPPESEL></NIPPESEL></podatnikInput></data>$");
                    // The request comes in two segments, the '$' only in the second one.
                    stream.Write(request, 0, 20);
                    // The pause lets the first segment arrive alone, so the server has to wait for
                    // the rest up to '$'.
                    Thread.Sleep(500);
                    stream.Write(request, 20, request.Length - 20);
                    // ReadToEnd returns only when the example closes the connection, so the whole
                    // reply is compared.
                    string answer = new StreamReader(stream, Encoding.UTF8).ReadToEnd();

                    Assert.Equal("{\"status\":401,\"value\":\"Nie podano numeru NIP/PESEL\",\"type\":\"err\"}|||||", answer);
                }
                // The example must exit within 10 seconds after serving its one client.
                Assert.True(example.WaitForExit(10000));
            }
            finally
            {
                // The example is killed if it is still running, so a failed test leaves no process
                // behind.
                if (!example.HasExited)
                {
                    example.Kill();
                }
            }
        }
    }
}
