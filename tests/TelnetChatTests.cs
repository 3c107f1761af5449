using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace ApHandler.Tests
{
    /// <summary>
    /// The telnet command against a stand-in device listening on 127.0.0.1:23.
    /// </summary>
    public class TelnetChatTests
    {
        [Fact]
        public void ChatRefusesTheDeviceOptionsAndAnswersItsPrompt()
        {
            Process chat = ChatWithDevice((stream, program) =>
            {
                // DONT ECHO, WILL SUPPRESS-GO-AHEAD, DO SUPPRESS-GO-AHEAD
                Assert.Equal(new byte[] { 255, 254, 1, 255, 251, 3, 255, 253, 3 }, Read(stream, 9));

                // WILL ECHO and DO TERMINAL-TYPE are refused with DONT ECHO and WONT TERMINAL-TYPE
                stream.Write(new byte[] { 255, 251, 1, 255, 253, 24 });
                Assert.Equal(new byte[] { 255, 254, 1, 255, 252, 24 }, Read(stream, 6));

                // a no-op command before the text is skipped. TelnetChatter matches only text
                // that arrives after MatchAndSendString is called, so the device takes a moment
                // before its prompt, as a real one does
                stream.Write(new byte[] { 255, 241 });
                stream.Write(Encoding.ASCII.GetBytes("Welcome\r\n"));
                Thread.Sleep(500);
                stream.Write(Encoding.ASCII.GetBytes("Username: "));
                Assert.Equal("admin\r\n", Encoding.ASCII.GetString(Read(stream, 7)));

                // the rest of the prompt line doesn't stand in for the next prompt
                Thread.Sleep(500);
                Assert.False(stream.DataAvailable, "the password was sent before its prompt");
                stream.Write(Encoding.ASCII.GetBytes("\r\nPassword: "));
                Assert.Equal("secret\r\n", Encoding.ASCII.GetString(Read(stream, 8)));
            });

            Assert.True(chat.WaitForExit(10000), "the chat did not end when the device closed");
            Assert.Equal(0, chat.ExitCode);
            Assert.Contains("Received: Welcome", chat.StandardOutput.ReadToEnd());
        }

        [Fact]
        public void APromptThatNeverComesEndsTheChatWithExitCode1()
        {
            // the connection stays open: the program has to close it itself
            Process chat = ChatWithDevice((stream, program) =>
                Assert.True(program.WaitForExit(15000), "the chat did not give up"));

            Assert.Equal(1, chat.ExitCode);
            Assert.Contains("Timed out waiting for text match: Username:", chat.StandardError.ReadToEnd());

            // a device that hangs up while the program still answers its option requests
            chat = ChatWithDevice((stream, program) =>
            {
                Read(stream, 9);
                for (int i = 0; i < 200; i++)
                {
                    stream.Write(new byte[] { 255, 253, 24 });
                }
            });

            Assert.True(chat.WaitForExit(15000), "the chat did not give up");
            Assert.Equal(1, chat.ExitCode);
            Assert.Contains("Timed out waiting for text match: Username:", chat.StandardError.ReadToEnd());
        }

        /// <summary>
        /// Starts `telnet 127.0.0.1 Username: admin Password: secret` against a device on
        /// 127.0.0.1:23 that plays its part on the accepted connection, then closes it.
        /// </summary>
        private static Process ChatWithDevice(Action<NetworkStream, Process> device)
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 23);
            listener.Start();
            try
            {
                Process chat = ProgramProcess.Start("telnet", "127.0.0.1", "Username:", "admin", "Password:", "secret");
                using (TcpClient connection = listener.AcceptTcpClient())
                {
                    NetworkStream stream = connection.GetStream();
                    stream.ReadTimeout = 10000;
                    device(stream, chat);
                }
                return chat;
            }
            finally
            {
                listener.Stop();
            }
        }

        private static byte[] Read(NetworkStream stream, int count)
        {
            byte[] buffer = new byte[count];
            stream.ReadExactly(buffer);
            return buffer;
        }
    }
}
