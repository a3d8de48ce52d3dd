/*
 * Measures UDP round-trip times: Run fills a payload, starts a UdpServer for the client's remote
 * IP, subscribes UdpDataReceived and then runs SendTelegrams. Each telegram goes to the server's
 * own LocalEndPoint, and the loop waits on _receiveEvent until the handler sees bytes equal to
 * _txData or the client's Timeout passes. The handler times each match against _lastSendTime,
 * which the loop sets just before sending. Finish and Cleanup unsubscribe and dispose the server.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

using Melvolin.ManagedClient;
using Melvolin.ManagedClient.Internal;

namespace Melvolin.ProtocolProxies.ProxyHandlers {
	public class UdpLatencyTester {
		private static readonly IAnyLog Log = Logging.GetLogger(typeof (UdpLatencyTester));
		private readonly MelvolinClient _melvolinClient;
		private readonly AutoResetEvent _receiveEvent = new AutoResetEvent(false);
		private int _curTelegramIndex;
		private DateTime _lastSendTime;
		private uint _telegramCount;
		private TimeSpan _totalDuration;
		private byte[] _txData;
		private UdpServer _udpServer;

		public UdpLatencyTester(MelvolinClient melvolinClient) {
			_melvolinClient = melvolinClient;
		}

		public TimeSpan AverageDuration { get; private set; }

		public TimeSpan MinDuration { get; private set; }

		public TimeSpan MaxDuration { get; private set; }

		/// <summary>
		/// The index only advances after a matched echo, so after a timeout this is the number of
		/// telegrams answered.
		/// </summary>
		public uint ActualTelegramCount => (uint)_curTelegramIndex;

		public async Task<bool> Run(uint telegramCount = 20, uint telegramSize = 100) {
			_udpServer = new UdpServer(_melvolinClient);
			// Starts high so the first measured time replaces it.
			MinDuration = TimeSpan.FromSeconds(360);
			MaxDuration = TimeSpan.Zero;
			_totalDuration = TimeSpan.Zero;
			_telegramCount = telegramCount;

			_txData = new byte[telegramSize];
			var patternValue = 175;
			for (var i = 0; i < telegramSize; i++)
				_txData[i] = (byte) (patternValue++ & 255);

			if (!await _udpServer.Start(_melvolinClient.RemoteIp, 0, false, true).GetAsyncBoolResult()) {
				Log.ErrorFormat("Error opening UDP server!");
				Cleanup();
				return false;
			}

			_udpServer.DataReceived += UdpDataReceived;

			return await SendTelegrams();
		}

		private async Task<bool> SendTelegrams() {
			try {
				_curTelegramIndex = 0;
				while (_curTelegramIndex < _telegramCount) {
					// The first four bytes hold the index big-endian, e.g. 258 gives 0, 0, 1, 2,
					// so each telegram differs; a telegramSize below 4 throws here and ends in the
					// catch below.
					_txData[0] = (byte) (_curTelegramIndex >> 24 & 255);
					_txData[1] = (byte) (_curTelegramIndex >> 16 & 255);
					_txData[2] = (byte) (_curTelegramIndex >> 8 & 255);
					_txData[3] = (byte) (_curTelegramIndex & 255);
					_lastSendTime = DateTime.UtcNow;

					await _udpServer.SendToAsync(_udpServer.LocalEndPoint, _txData);

					if (!await _receiveEvent.WaitOneAsync(_melvolinClient.Timeout)) {
						Log.ErrorFormat("Error waiting for echo of packet #{0}!", _curTelegramIndex);
						Cleanup();
						return false;
					}

					_curTelegramIndex++;
				}

				Finish();
			}
			catch (Exception ex) {
				Log.ErrorFormat("Error sending packet to UDP server: {0}", ex);
				Cleanup();
				return false;
			}

			return true;
		}

		private void UdpDataReceived(UdpServer udpServer, IPEndPoint sourceEndPoint, byte[] rxData) {
			// A late echo of an earlier telegram differs in its index bytes, so it is only logged
			// and never sets the event.
			if (rxData != null && rxData.SequenceEqual(_txData)) {
				TimeSpan ts = DateTime.UtcNow - _lastSendTime;
				_totalDuration += ts;
				if (ts < MinDuration)
					MinDuration = ts;
				if (ts > MaxDuration)
					MaxDuration = ts;
				_receiveEvent.Set();
				return;
			}

			Log.ErrorFormat("Echo does not match for packet #{0}!", _curTelegramIndex);
		}

		private void Finish() {
			// The int cast drops the fraction, e.g. 250 ms over 20 telegrams gives 12 ms.
			AverageDuration = TimeSpan.FromMilliseconds((int) (_totalDuration.TotalMilliseconds / _telegramCount));
			Cleanup();
		}

		private void Cleanup() {
			if (_udpServer != null) {
				_udpServer.DataReceived -= UdpDataReceived;
				_udpServer.Dispose();
				_udpServer = null;
			}
		}
	}
}
