using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Threading;

namespace Sollaza.MacDrive.MainApp.Services
{
	/// <summary>
	/// Keeps the app to one instance per user session. The first instance owns a named mutex and
	/// listens on a named pipe; a later one writes its command line to that pipe, where the first
	/// raises CommandLineChanged on its listening thread.
	/// </summary>
	internal static class SingletonManager
	{
		const string InstanceName = "Sollaza.MacDrive.MainApp";
		const int ConnectTimeoutMilliseconds = 5000;

		static Mutex _instanceMutex;

		public static event EventHandler<CommandLineEventArgs> CommandLineChanged;

		/// <summary>
		/// True for the first instance, which then listens until Stop. A later instance hands its
		/// command line to the first and gets false.
		/// </summary>
		internal static bool Start(string[] commandLineArgs)
		{
			bool createdNew;
			var mutex = new Mutex(true, InstanceName, out createdNew);
			if (!createdNew)
			{
				mutex.Dispose();
				SendCommandLine(commandLineArgs);
				return false;
			}

			_instanceMutex = mutex;
			new Thread(Listen) { IsBackground = true, Name = "SingletonManager" }.Start();
			return true;
		}

		internal static void Stop()
		{
			if (_instanceMutex == null)
				return;

			_instanceMutex.ReleaseMutex();
			Disposer.Dispose(ref _instanceMutex);
		}

		static void SendCommandLine(string[] commandLineArgs)
		{
			using (var pipe = new NamedPipeClientStream(".", InstanceName, PipeDirection.Out))
			{
				pipe.Connect(ConnectTimeoutMilliseconds);
				var writer = new BinaryWriter(pipe);
				writer.Write(commandLineArgs.Length);
				foreach (var arg in commandLineArgs)
					writer.Write(arg);
				writer.Flush();
			}
		}

		/// <summary>
		/// Takes one command line per connection, for as long as the process runs.
		/// </summary>
		static void Listen()
		{
			while (true)
			{
				using (var pipe = new NamedPipeServerStream(InstanceName, PipeDirection.In))
				{
					pipe.WaitForConnection();
					string[] commandLineArgs;
					try
					{
						var reader = new BinaryReader(pipe);
						commandLineArgs = new string[reader.ReadInt32()];
						for (var i = 0; i < commandLineArgs.Length; i++)
							commandLineArgs[i] = reader.ReadString();
					}
					catch (IOException exception)
					{
						// An instance that went before it wrote its whole command line is passed over.
						Trace.WriteLine(string.Format("Incomplete command line: {0}", exception.Message));
						continue;
					}

					CommandLineChanged?.Invoke(null, new CommandLineEventArgs(commandLineArgs));
				}
			}
		}
	}
}
