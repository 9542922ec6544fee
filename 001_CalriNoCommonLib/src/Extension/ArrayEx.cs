using System;

namespace CalriNo.CommonLib.Extension
{
	/// <summary>
	/// None of these methods checks its arrays for null.
	/// </summary>
	public static class ArrayEx
	{
		/// <summary>
		/// Comparison method between 2 data buffers of equal length.
		/// </summary>
		/// <param name="pbCmp1">The first buffer.</param>
		/// <param name="pbCmp2">The second buffer.</param>
		/// <returns>true is the buffers are identical, false otherwise.</returns>
		public static bool CompareTo (byte[] pbCmp1, byte[] pbCmp2)
		{
			// first check length
			if (pbCmp1.Length != pbCmp2.Length)
			{
				return (false);
			}

			// Passing the full length as the maximum makes the five-argument overload compare
			// every byte from index zero; two empty buffers are identical.
			return (pbCmp1.Length == 0 || CompareTo(pbCmp1, 0, pbCmp2, 0, pbCmp1.Length));
		}

		/// <summary>
		/// Comparison method between 2 data buffers, the max length of comparison can be totally different.
		/// If a maximum is specified, only up to the maximum length will be compared.
		/// </summary>
		/// <param name="pbCmp1">The first buffer.</param>
		/// <param name="pbCmp2">The second buffer.</param>
		/// <param name="piMaxLength">The maximum length to compare.</param>
		/// <returns>true is the buffers are identical, false otherwise.</returns>
		public static bool CompareTo(this byte[] pbCmp1, byte[] pbCmp2, int piMaxLength)
		{
			// A maximum of zero or less falls back to comparing whole buffers, so buffers of
			// unequal length then fail.
			return (CompareTo(pbCmp1, 0, pbCmp2, 0, piMaxLength));
		}

		/// <summary>
		/// Comparison method between 2 data buffers, the max length of comparison can be totally different.
		/// If a maximum is specified, only up to the maximum length will be compared.
		/// Comparison start locations can be individually specified.
		/// </summary>
		/// <param name="pbCmp1">The first buffer.</param>
		/// <param name="piCmp1Start">The start index in the first buffer to compare.</param>
		/// <param name="pbCmp2">The second buffer.</param>
		/// <param name="piCmp2Start">The start index in the second buffer to compare.</param>
		/// <param name="piMaxLength">The maximum length to compare.</param>
		/// <returns>true is the buffers are identical, false otherwise.</returns>
		public static bool CompareTo(byte[] pbCmp1, int piCmp1Start, byte[] pbCmp2, int piCmp2Start, int piMaxLength)
		{
			int liWindow;
			int liLength1;
			int liLength2;
			int liCmpCount;

			// With no maximum, the window is the longer buffer's total length, ignoring the
			// starts. Any pair whose remaining lengths differ then fails the checks below.
			// Example: lengths 10 and 8 from index 0 give a window of 10, and the 8-byte buffer
			// falls short.
			if (piMaxLength <= 0)
			{
				// See if we can work out the maximum length
				// Use the maximum size between the 2 buffers
				liWindow = (pbCmp2.Length > pbCmp1.Length ? pbCmp2.Length : pbCmp1.Length);
			}
			else
			{
				// Use the maximum length specified
				liWindow =  piMaxLength;
			}

			if (piCmp1Start < 0)
			{
				// Don't allow negative starts, change to default of zero
				piCmp1Start = 0;
			}

			if (piCmp2Start < 0)
			{
				// Don't allow negative starts, change to default of zero
				piCmp2Start = 0;
			}

			// Do a few checks for start location and compare to description of comparison
			if (piCmp1Start >= pbCmp1.Length)
			{
				// Comparison starts beyond the end of the first buffer, so can't possibly be equal
				return (false);
			}

			if (piCmp2Start >= pbCmp2.Length)
			{
				// Comparison starts beyond the end of the second buffer, so can't possibly be equal
				return (false);
			}

			// Work out the remaining lengths of each buffer from their start
			liLength1 = pbCmp1.Length - piCmp1Start;
			liLength2 = pbCmp2.Length - piCmp2Start;
			// This is the number of bytes actually compared. It is cut to the remaining length
			// only when both buffers fall short of the window by the same amount. Example: a
			// window of 16 with 5 and 5 bytes left compares 5; with 5 and 7 left it returns false.
			liCmpCount = liWindow;

			if (liLength1 < liWindow)
			{
				// The first buffer is not long enough for the comparison, see if they're equal anyway
				if (liLength2 < liWindow)
				{
					// These can't be equal, otherwise the minimum length could have been set larger
					if (liLength1 != liLength2)
					{
						return (false);
					}

					// Limit to the remaining available data
					liCmpCount = liLength1;
				}
				else
				{
					// A different length to the first buffer
					return (false);
				}
			}
			else if (liLength2 < liWindow)
			{
				// A different length to the first buffer
				return (false);
			}

			// Step through our buffers comparing them
			for (int i = 0; i < liCmpCount; i++)
			{
				if (pbCmp1[piCmp1Start + i] != pbCmp2[piCmp2Start + i])
				{
					return (false);
				}
			}

			// We've gone through them all without any differences
			return (true);
		}
        /// <summary>
        /// Find out the length of a portion of a data buffer.  Asumes that the data collected has encoding
        /// and space for any desired strings have been set aside.
        /// so searches for the first two nulls back to back as the string is terminated by two nulls.  Zero is returned if there is no
        /// data.
        /// </summary>        
        /// <param name="pbCmp">The buffer containing the desired range of data.</param>
        /// <param name="piCmpStart">The index of the buffer to start measuring at.</param>
        /// <param name="piLength">The Maximum length of the buffer portion.</param>
        /// <returns>Length of the buffer portion containing data. </returns>
        public static int ValueLength(byte[] pbCmp, int piCmpStart, int piLength)
        {
            // Defaults to UTF-16, so the terminator is a two-byte zero unit on an even step from
            // the start.
            return (ValueLength(pbCmp, piCmpStart, piLength, System.Text.Encoding.Unicode));
        }
  
        /// <summary>
        /// Find out the length of a portion of a data buffer.  Asumes that the data collected has encoding
        /// and space for any desired strings have been set aside.
        /// so searches for the first two nulls back to back as the string is terminated by two nulls.  Zero is returned if there is no
        /// data.
        /// </summary>        
        /// <param name="pbCmp">The buffer containing the desired range of data.</param>
        /// <param name="piCmpStart">The index of the buffer to start measuring at.</param>
        /// <param name="piLength">The Maximum length of the buffer portion.</param>
        /// <param name="poType">The type of string being used.  This is needed to determine how to 
        /// treat null. This is because the unicode is represented as an extra byte.</param>
        /// <returns>Length of the buffer portion containing data. </returns>
        public static int ValueLength(this byte[] pbCmp, int piCmpStart, int piLength, System.Text.Encoding poType)
        {
            int i;
            // GetMaxByteCount(1) allows extra bytes for fallback or surrogates, so ASCII and
            // UTF-16 are pinned to their single-unit sizes of 1 and 2.
            int increment = poType.GetMaxByteCount(1);
            if (poType == System.Text.Encoding.ASCII)
            {
                    increment = 1;
            }
            else if (poType == System.Text.Encoding.Unicode)
            {
                increment = 2;
            }
              
            // Scans whole units from the start and stops at the first unit that is all zero.
            // piLength should be a multiple of the step, since the last unit is read in full and
            // can run past the range. Example: UTF-16 bytes 41 00 42 00 00 00 from index 0 with
            // length 6 return 4.
            for (i = piCmpStart; i < piCmpStart + piLength; i+=increment )
            {
                bool found = true;
                for(int j = i; j < i+increment; j++)
                    if (pbCmp[j] != 0)
                    {
                        found = false;
                        break;
                    }
                if (found)
                    break;
            }

            // No zero unit was found inside the range, so the whole range counts as data.
            if (i >= piCmpStart + piLength)
            {
                return (piLength);
            }

            return (i - piCmpStart);
        }

		/// <summary>
		/// Allocation method to provide as much allocation as possible for a byte array. This can be used next
		/// to Resize to expand the buffer, and we can reduce the fragmentation of the memory.
		/// </summary>
		/// <param name="piMaximumSize">The maximum size that can be used for allocation.</param>
		/// <returns>The allocated array, or null if nothing could be allocated.</returns>
		public static byte[] Create(int piMaximumSize)
		{
			// A zero size gives null rather than an empty array.
			if (piMaximumSize == 0)
			{
				return (null);
			}

			byte[] lpbyteBuffer = null;
			bool lbAllocated = true;

			// Step a maximum size down if we run out of space this time
			do
			{
				// Each OutOfMemoryException halves the request and retries until an allocation
				// succeeds, so the result can be much smaller than asked for; callers should check
				// its Length. Example: 1000 failing, then 500 succeeding, gives 500 bytes.
				try
				{
					lbAllocated = true;
					lpbyteBuffer = new byte[piMaximumSize];
				}
				catch (System.OutOfMemoryException)
				{
					lbAllocated = false;
					piMaximumSize /= 2;
				}
			}
			while (!lbAllocated);

			return (lpbyteBuffer);
		}

		/// <summary>
		/// Reallocation of a byte array, while preserving the amount of data defined.
		/// </summary>
		/// <param name="pbyteSrc">The source byte array to reallocate.</param>
		/// <param name="piNewSize">The new size of the reallocated array. If this is less than the preserved data
		/// size then it will be increased accordingly.</param>
		/// <param name="piPreserveSize">The amount of data at the start of the array to preserve.</param>
		/// <returns>The fresh resized array.</returns>
		public static byte[] Resize(byte[] pbyteSrc, int piNewSize, int piPreserveSize)
		{
			// Preserved data always fits, because the new size is raised to the preserve size when
			// it is smaller. Example: preserve 80 with new size 50 gives an 80-byte array.
			if (piPreserveSize > piNewSize)
			{
				piNewSize = piPreserveSize;
			}

			// Save the preserved data
			byte[] pbyteSaved = null;

			// With nothing to preserve, the source is never read and the result is all zeros.
			if (piPreserveSize > 0)
			{
				pbyteSaved = new byte[piPreserveSize];

				// pbyteSrc must hold at least piPreserveSize bytes. The source array is left
				// unchanged, so the caller must use the returned array.
				System.Array.Copy(pbyteSrc, 0, pbyteSaved, 0, piPreserveSize);
			}

			// Alloc space for the new array
			byte[] pbyteNewBuffer = new byte[piNewSize];

			if (pbyteSaved != null)
			{
				// Restore the saved buffer, into the fresh allocation
				System.Array.Copy(pbyteSaved, 0, pbyteNewBuffer, 0, piPreserveSize);
			}

			return (pbyteNewBuffer);
		}
	}
}
