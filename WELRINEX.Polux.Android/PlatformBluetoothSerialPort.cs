using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Android.Bluetooth;
using Android.Runtime;
using Xamarin.Forms;
using WELRINEX.Polux.Communication;
using Java.Util;
using Java.Lang;

[assembly: Dependency(typeof(WELRINEX.Polux.Android.PlatformBluetoothSerialPort))]

namespace WELRINEX.Polux.Android
{
	public class PlatformBluetoothSerialPort : IPlatformBluetoothSerialPort
	{
		//serial port instance
		private BluetoothDevice m_bdDevice;
		private BluetoothSocket m_bsSerial;

		/// <summary>
		/// Only bonded devices whose name passes IsPoluxDevice are listed; no discovery scan is
		/// done.
		/// </summary>
		public Task<List<PoluxDevice>> GetPoluxDevicesListAsync()
		{
			List<PoluxDevice> l_lstPoluxDevices = new List<PoluxDevice>();
			ICollection<BluetoothDevice> l_coPaired = GetAdapter().BondedDevices;

			foreach (BluetoothDevice l_bdPairedDevice in l_coPaired)
			{
				if (PoluxDevice.IsPoluxDevice(l_bdPairedDevice.Name))
				{
					l_lstPoluxDevices.Add(new PoluxDevice(l_bdPairedDevice.Address, l_bdPairedDevice.Name));
				}
			}
			return Task.FromResult(l_lstPoluxDevices);
		}

		public async Task OpenSerialPortAsync(string p_strDeviceID)
		{
			if (m_bdDevice == null || m_bdDevice.Address != p_strDeviceID)
			{
				// The link to the previous device is closed, so the socket is made for this one.
				CloseSerialPort();
				m_bdDevice = FindDevice(p_strDeviceID) ?? throw new InvalidOperationException("No paired Bluetooth device has the address " + p_strDeviceID);
			}

			// The socket is reused across calls to the same device and only rebuilt after
			// CloseSerialPort sets it to null.
			if (m_bsSerial == null)
			{
				// The UUID is the standard Serial Port Profile id, so the socket talks to the
				// unit's RFCOMM serial service.
				m_bsSerial = m_bdDevice.CreateRfcommSocketToServiceRecord(UUID.FromString("00001101-0000-1000-8000-00805f9b34fb"));
			}

			if (!m_bsSerial.IsConnected)
			{
				await m_bsSerial.ConnectAsync();
			}
		}

		public async Task<string> ReadStringAsync(CancellationToken p_ctToken)
		{
			// At most 8 bytes are returned per call, so longer messages arrive in several pieces.
			byte[] l_arbResult = new byte[8];
			int l_nNbCharsLoaded = 0;

			// Reading only when bytes are available keeps ReadAsync from blocking; with nothing
			// pending the call waits 100 ms and returns null, so callers poll.
			if (((InputStreamInvoker)m_bsSerial.InputStream).BaseInputStream.Available() > 0) //is there any message pending 
			{
				l_nNbCharsLoaded = await m_bsSerial.InputStream.ReadAsync(l_arbResult, 0, 8, p_ctToken);
			}
			else
			{
				await Task.Delay(100);
			}
			if (l_nNbCharsLoaded > 0) // We are not waiting for infinite time, but avoid to return empty response as string is a referenc datatype. Using byte[] in asynbc function is complicated, though
			{
				return Encoding.ASCII.GetString(l_arbResult, 0, l_nNbCharsLoaded);
			}
			return null;
		}



		public async Task WriteStringAsync(string p_strValue)
		{
			byte[] l_arbBufferToSend = Encoding.ASCII.GetBytes(p_strValue);
			await m_bsSerial.OutputStream.WriteAsync(l_arbBufferToSend, 0, l_arbBufferToSend.Length);
		}

		/// <summary>
		/// Streams are closed before the socket, and the field is cleared so the next open creates
		/// a fresh socket.
		/// </summary>
		public void CloseSerialPort()
		{
			if (m_bsSerial != null)
			{
				if (m_bsSerial.InputStream != null)
				{
					m_bsSerial.InputStream.Close();
				}

				if (m_bsSerial.OutputStream != null)
				{
					m_bsSerial.OutputStream.Close();
				}

				if (m_bsSerial.IsConnected)
				{
					m_bsSerial.Close();
				}
				m_bsSerial.Dispose();
				m_bsSerial = null;
			}
		}

		static BluetoothAdapter GetAdapter()
		{
			BluetoothAdapter l_baAdapter = BluetoothAdapter.DefaultAdapter;
			if (l_baAdapter == null)
			{
				throw new InvalidOperationException("No Bluetooth adapter present on this device");
			}
			if (!l_baAdapter.IsEnabled)
			{
				throw new InvalidOperationException("Bluetooth adapter is not enabled");
			}
			return l_baAdapter;
		}

		/// <summary>
		/// Addresses are matched with ordinal case-sensitive comparison; returns null when no
		/// bonded device matches.
		/// </summary>
		static BluetoothDevice FindDevice(string p_strAddress)
		{
			ICollection<BluetoothDevice> l_coBonded = GetAdapter().BondedDevices;
			foreach (BluetoothDevice l_bdResult in l_coBonded)
			{
				if (l_bdResult.Address.CompareTo(p_strAddress) == 0)
				{
					return l_bdResult;
				}
			}
			return null;
		}
	}
}
