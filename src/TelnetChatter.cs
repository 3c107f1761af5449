using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace com.intermec.SmartSystem
{
	/// <summary>
	/// Telnet client on port 23 that asks for suppress-go-ahead, refuses every other option the
	/// server offers or requests and logs each received line. A background thread reads bytes and
	/// drives a small state machine.
	/// </summary>
	class TelnetChatter : TcpClient
	{
		private StringBuilder currentLine = new StringBuilder();

		public TelnetChatter(string ipAddress)
			: base(ipAddress, 23)
		{
			// Created before the reader thread starts, because that thread may set it as soon as
			// text arrives.
			matchedEvent = new AutoResetEvent(false);
			this.NoDelay = true;
			telnetStream = GetStream();
			readerThread = new Thread(ReadHandler);
			// The reader exits silently when the stream ends or fails; it never restarts.
			readerThread.Start();

			//Proactively send DONT ECHO, WILL SUPPRESS-GO-AHEAD, DO SUPPRESS-GO-AHEAD
			SendDont((byte)TelnetOptions.Echo);
			SendWill((byte)TelnetOptions.SuppressGoAhead);
			SendDo((byte)TelnetOptions.SuppressGoAhead);
		}

		private enum TelnetOptions : byte
		{
			Echo = 1,		//Echo characters on server (like 'stty -echo' does...)
			Status = 5,		//Provide server status (like 'stty everything' does...)
			SuppressGoAhead = 3,
			TerminalSpeed = 32,
			TerminalType = 24,
			WindowSize = 31,
			
		}

		private enum TelnetSpecial : byte
		{
			DONT = 254,
			DO = 253,
			IAC = 255,
			SB = 250,
			SE = 240,
			WONT = 252,
			WILL = 251,
		}

		private void HandleDo(byte option)
		{
			// The constructor offered suppress-go-ahead, so a DO for it is the server's agreement.
			if (option != (byte)TelnetOptions.SuppressGoAhead)
				SendWont(option);
		}

		private void HandleDont(byte option)
		{
			SendWont(option);
		}

		private void HandleIAC(byte b)
		{
			switch (b)
			{
				case (byte)TelnetSpecial.WILL:
					{
						// Negotiation takes one more byte, read inline, so no separate state is
						// needed for the option byte.
						int optionByte = telnetStream.ReadByte();

						if (optionByte != -1)
							HandleWill((byte)optionByte);
						// Goes back to the state held before IAC, which is normally Normal.
						RevertState();
						break;
					}

				case (byte)TelnetSpecial.WONT:
					{
						int optionByte = telnetStream.ReadByte();

						if (optionByte != -1)
							HandleWont((byte)optionByte);
						RevertState();
						break;
					}

				case (byte)TelnetSpecial.DO:
					{
						int optionByte = telnetStream.ReadByte();

						if (optionByte != -1)
							HandleDo((byte)optionByte);
						RevertState();
						break;
					}

				case (byte)TelnetSpecial.DONT:
					{
						int optionByte = telnetStream.ReadByte();

						if (optionByte != -1)
							HandleDont((byte)optionByte);
						RevertState();
						break;
					}

				case (byte)TelnetSpecial.IAC:
					{
						//Escaped data byte 255
						currentLine.Append((char)b);
						RevertState();
						break;
					}

				default:
					{
						// Other commands, such as go-ahead or no-op, take no option byte.
						RevertState();
						break;
					}

			}
		}

		private void HandleNormal(byte b)
		{
			

			if (b == (byte)TelnetSpecial.IAC)
			{
				SetState(TelnetState.IAC);
				return;
			}

			// CR and LF both end a line, so CR LF logs a single line and blank lines are skipped.
			if(b == 0x0d || b == 0x0a)
			{
				if(currentLine.Length != 0)
					Console.WriteLine("Received: {0}", currentLine.ToString());
				currentLine = new StringBuilder();
				return;
			}

			currentLine.Append((char)b);

			// Matching checks only the current line, so a prompt split across a line break never
			// matches.
			if (matchString != null)
			{
				if (currentLine.ToString().Contains(matchString))
				{
					// The event stays set until a wait consumes it, so a match seen early still
					// releases the next wait. The match string is cleared first, so later bytes on
					// the same line can't set the event again for the next wait.
					matchString = null;
					matchedEvent.Set();	
				}
			}
		}

		private void HandleVoid(byte b)
		{
			//Do nothing except eat a character
		}

		private void HandleWill(byte option)
		{
			// The constructor asked for suppress-go-ahead, so a WILL for it is the server's agreement.
			if (option != (byte)TelnetOptions.SuppressGoAhead)
				SendDont(option);
		}

		private void HandleWont(byte option)
		{
			SendDont(option);
		}

		public void MatchAndSendString(string toMatch, string toSend)
		{
			matchString = toMatch;
			// Waits 5 seconds at most. A timeout throws and leaves matchString set.
			if (!matchedEvent.WaitOne(5000, false))
				throw new ThreadInterruptedException(string.Format("Timed out waiting for text match: {0}", toMatch));

			SendString(toSend);
		}

		public void SendString(string toSend)
		{
			// ASCII encoding turns non-ASCII characters into '?'.
			byte[] bytesToSend = new ASCIIEncoding().GetBytes(toSend);
			telnetStream.Write(bytesToSend, 0, bytesToSend.Length);
		}

		private void ReadHandler()
		{
			while (true)
			{
				int inputInt = 0;

				try
				{
					inputInt = telnetStream.ReadByte();
				}
				catch (IOException)
				{
					inputInt = -1;
				}
				catch (SocketException)
				{
					inputInt = -1;
				}
				catch (ObjectDisposedException)
				{
					inputInt = -1;
				}

				if (inputInt == -1)
					return;

				byte inputByte = (byte)inputInt;

				// Answering a negotiation writes to the stream, which fails the same way once the
				// server has gone or the client is closed.
				try
				{
					switch (currentState)
					{
						case TelnetState.Normal:
							{
								HandleNormal(inputByte);
								break;
							}

						case TelnetState.IAC:
							{
								HandleIAC(inputByte);
								break;
							}
						
						case TelnetState.Void:
							{
								HandleVoid(inputByte);
								break;						    
							}
					}
				}
				catch (IOException)
				{
					return;
				}
				catch (ObjectDisposedException)
				{
					return;
				}
			}
		}

		private void RevertState()
		{
			currentState = previousState;
		}

		private void SendDo(byte option)
		{
			byte[] sendBytes = { (byte)TelnetSpecial.IAC, (byte)TelnetSpecial.DO, option };
			telnetStream.Write(sendBytes, 0, sendBytes.Length);
		}

		private void SendDont(byte option)
		{
			byte[] sendBytes = { (byte)TelnetSpecial.IAC, (byte)TelnetSpecial.DONT, option };
			telnetStream.Write(sendBytes, 0, sendBytes.Length);
		}

		private void SendWill(byte option)
		{
			byte[] sendBytes = { (byte)TelnetSpecial.IAC, (byte)TelnetSpecial.WILL, option };
			telnetStream.Write(sendBytes, 0, sendBytes.Length);
		}

		private void SendWont(byte option)
		{
			byte[] sendBytes = { (byte)TelnetSpecial.IAC, (byte)TelnetSpecial.WONT, option };
			telnetStream.Write(sendBytes, 0, sendBytes.Length);
		}

		private void SetState(TelnetState newState)
		{
			previousState = currentState;
			currentState = newState;
		}

		private TelnetState currentState;
		private AutoResetEvent matchedEvent;
		private string matchString;
		private TelnetState previousState;
		private Thread readerThread;
		private NetworkStream telnetStream;

		enum TelnetState
		{
			Normal, IAC, Void
		}

	}
}
