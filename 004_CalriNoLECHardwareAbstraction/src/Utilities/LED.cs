/*
 * Turns LEDs on or off by packing an LED id and a state into an 8-byte buffer and passing it to
 * KernelIoControl with a computed IOCTL code.
 */
using System;
using System.Runtime.InteropServices;

namespace CalriNo.LECHardwareAbstraction.Utilities
{
	public class LED
	{
		public enum LEDState
		{
			ILLEGAL = -1,
			OFF,
			ON,
			LAST
		}

		public enum LED_ID
		{
			ILLEGAL,
			ONE,
			TWO,
			THREE,
			LAST
		}

		private static int IOCTL_HAL_SET_LED => CalriNo.LECHardwareAbstraction.PInvoke.DeviceDriver.CTL_CODE(257, 77, 0, 0);

		public static void LED_ON(LED_ID led)
		{
			SetLED(led, LEDState.ON);
		}

		public static void LED_OFF(LED_ID led)
		{
			SetLED(led, LEDState.OFF);
		}

		private static void SetLED(LED_ID led, LEDState state)
		{
			// Bytes 0–3 hold the LED id and bytes 4–7 the state, both as 32-bit ints.
			byte[] pInBuffer = new byte[8];
			int lpBytesReturned = 0;
			Array.Copy(BitConverter.GetBytes((int)led), 0, pInBuffer, 0, 4);
			Array.Copy(BitConverter.GetBytes((int)state), 0, pInBuffer, 4, 4);
			bool lbResult = CalriNo.LECHardwareAbstraction.PInvoke.DeviceDriver.KernelIoControl(IOCTL_HAL_SET_LED, pInBuffer, pInBuffer.Length, null, 0, ref lpBytesReturned);
			if (!lbResult)
			{
				Marshal.GetLastWin32Error();
			}
		}
	}
}
