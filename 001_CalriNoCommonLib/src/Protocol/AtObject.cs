/*
 * Collects laser job commands and rewrites them once before they are sized or emitted.
 * Delay-setting commands are removed and their values are folded into the JumpAbs and MarkAbs
 * moves that follow. Each move gets a corner delay, its distance from the previous move in low and
 * high halves, and a jump or mark delay. Size and ToCommands start that pass through a flag that
 * Clear resets; ToBytes goes through ToCommands and joins the command bytes in list order.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace CalriNo.CommonLib.Protocol
{
    [ComVisible(false)]
	public class AtObject
	{
		private ArrayList m_lstInstructions = new ArrayList();
		private int objIndex = -1;

		public int ObjectIndex
		{
			get{return objIndex;}
			set{objIndex = value;}
		}
		public object this[int idx]
		{
			get 
			{
				if((idx>-1)&&(idx<m_lstInstructions.Count))
				{
					return m_lstInstructions[idx];
				}
				throw new InvalidOperationException("[AtObject.get_Item] Index out of range");
			}
			// Setting at index Count appends; any other index outside 0..Count-1 throws.
			set
			{
				if((idx>-1)&&(idx<m_lstInstructions.Count))
				{
					m_lstInstructions[idx] = value;
				}
				else if(idx==m_lstInstructions.Count)
				{
					m_lstInstructions.Add(value);
				}
				else
				{
					throw new InvalidOperationException("[AtObject.set_Item] Index out of range");
				}
			}
		}

		public int Add(AtCommand poCommand)
		{
			return m_lstInstructions.Add(poCommand);
		}

		public void Clear()
		{
			m_lstInstructions.Clear();
            // Commands added after a Clear are processed afresh.
            m_bProcessCommands = false;
            objIndex = -1;
		}

		/// <summary>
		/// Set after the rewrite, because a second pass would insert and append parameters again on
		/// the same command objects.
		/// </summary>
		private bool m_bProcessCommands = false;

		public int Size
		{
			get 
			{
                if (!m_bProcessCommands)
                    ProcessCommands();
				int iSize = 0;
				foreach(AtCommand poCommand in m_lstInstructions)
				{
					 iSize+=poCommand.CommandSize;
				}
				return iSize + AtCommand.OpcodeSize(LECOpcodes.JobMarker) + AtCommand.OpcodeSize(LECOpcodes.JobMarker);
			}
		}

		public byte[] ToBytes()
		{
			ArrayList bytes = new ArrayList();
			ArrayList instructions = this.ToCommands();
			int all_size = 0;

			foreach(AtCommand poCommand in instructions)
			{
				byte[] ret = poCommand.ToBytes();
				all_size+=ret.Length;
				bytes.Add(ret);
			}
			byte[] data = new byte[all_size];
			int idx = 0;
			foreach(byte[] ret in bytes)
			{
				Array.Copy(ret, 0, data, idx, ret.Length);
				idx+=ret.Length;
			}
			return data;
		}

		public ArrayList ToCommands()
		{
			ArrayList commands = new ArrayList();
            if (!m_bProcessCommands)
                ProcessCommands();
			foreach(AtCommand poCommand in m_lstInstructions)
			{
				commands.Add(poCommand);
			}
			return commands;
		}

		/// <summary>
		/// Gives the Euclidean distance; the differences are computed in int, so a span from -32768
		/// to 32767 gives 65535 without overflow.
		/// </summary>
		private double CalcLength(short psX1, short psY1, short psX2, short psY2)
		{
			double dblDX = Math.Abs(psX2 - psX1);
			double dblDY = Math.Abs(psY2 - psY1);
            double dblLength = 0;
            if (dblDX == 0)
            {
                dblLength = dblDY;
            }
            else if (dblDY == 0)
            {
                dblLength = dblDX;
            }
            else
            {
                dblLength = Math.Sqrt(Math.Pow(dblDX, 2) + Math.Pow(dblDY, 2));
            }
            return dblLength;
        }

		/// <summary>
		/// Returns the direction in degrees within [0, 360), and 0 for equal points; for example
		/// (0,0) to (-1,-1) takes the dblDX&lt;0 branch, atan(1)+PI, which gives 225.
		/// </summary>
		private double CalcAngle(short psX1, short psY1, short psX2, short psY2)
		{
			double dblDX = psX2 - psX1;
			double dblDY = psY2 - psY1;
			double dblAngle = 0;

			if(dblDX==0)
			{
				if(dblDY==0)
				{
					dblAngle = 0;
				}
				else
				{
					if(dblDY>0)
					{
						dblAngle = Math.PI/2;
					}
					else
					{
						dblAngle = 1.5 * Math.PI;
					}
				}
			}
			else
			{
				if(dblDY==0)
				{
					if(dblDX>0)
					{
						dblAngle = 0;
					}
					else
					{
						dblAngle = Math.PI;
					}						
				}
				else
				{
					if(dblDX<0)
					{
						dblAngle = Math.Atan(dblDY/dblDX) + Math.PI;
					}
					else if(dblDY<0)
					{
						dblAngle = Math.Atan(dblDY/dblDX) + 2 * Math.PI;
					}
					else
					{
						dblAngle = Math.Atan(dblDY/dblDX);
					}
				}
			}

			//Convert Radians to Degrees
			dblAngle = (dblAngle * 180)/Math.PI;

			return dblAngle;
		}

		/// <summary>
		/// Scales by 1 - cos(angle): 0 gives 0, 90 gives 1, 180 gives 2 and 60 gives 0.5; the exact
		/// cases avoid cosine rounding.
		/// </summary>
		private double CalcScaleDelay(double pdAngle)
		{
			if(pdAngle==0)
				return 0;
			if(pdAngle == 90)
				return (1);
			if(pdAngle == 180)
				return (2);
			
			return (1-Math.Cos(pdAngle*Math.PI/180));
		}

		/// <summary>
		/// Tracks the current delay settings and the previous move (beginmark) in one walk.
		/// Parameters are unboxed as short, so any other boxed type makes the cast throw.
		/// </summary>
		private void ProcessCommands()
		{
			short sJumpDelay = 0;
			short sMarkDelay = 0;
			bool bVariableJumpDelay = false;
			short sSlope = 0;
			short sIntercept = 0;
			short sPolyDelay = 0;
			bool bVariablePolyDelay = false;
			ArrayList lstDelete = new ArrayList();
			AtCommand beginmark = null;
			double dblStartAngle = 0;
			int iCount = 1;
			
			int idx = 0;
			foreach(AtCommand poCommand in m_lstInstructions)
			{
				switch(poCommand.Opcode)
				{
                    case LECOpcodes.SetPolyDelay:
						{
							sPolyDelay = (short)poCommand.Parameters[0];
							// Indices are only recorded here because an ArrayList can't be changed
							// while foreach enumerates it.
							lstDelete.Add(idx);
							break;
						}
					case LECOpcodes.SetVariPolyDelayFlag:
						{
							bVariablePolyDelay = (((short)(poCommand.Parameters[0]))!=0);
							lstDelete.Add(idx);
							break;
						}
					case LECOpcodes.SetJumpDelay:
						{
							sJumpDelay = (short)poCommand.Parameters[0];
							lstDelete.Add(idx);
							break;
						}
					case LECOpcodes.SetVariJumpDelay:
						{
							sIntercept = (short)poCommand.Parameters[0];
							sSlope = (short)poCommand.Parameters[1];
							bVariableJumpDelay = (sSlope!=0);
							lstDelete.Add(idx);
							break;
						}
					case LECOpcodes.SetMarkDelay:
						{
							sMarkDelay = (short)poCommand.Parameters[0];
							lstDelete.Add(idx);
							break;
						}
					case LECOpcodes.LaserOn:
                    case LECOpcodes.LongDelay:
                    case LECOpcodes.SetMotfCalFactor:
                    case LECOpcodes.WaitForMotfCount:
                    {
							// A leading zero parameter is inserted, which shifts these commands'
							// own parameters up one slot.
							poCommand.Parameters.Insert(0, (short)0);
							break;
						}
					case LECOpcodes.JumpAbs:
					case LECOpcodes.MarkAbs:
						{
							// The distance runs from the previous move's X,Y and stays 0 only for
							// the first move; the uint cast drops the fraction, so (0,0) to (1,1)
							// gives 1.
							uint distance = 0; 

							if(beginmark!=null)
							{
								distance = (uint)CalcLength((short)beginmark.Parameters[0],
									(short)beginmark.Parameters[1],
									(short)poCommand.Parameters[0],
									(short)poCommand.Parameters[1]);
							}

							// A jump starts a new path: clearing beginmark stops the jump from
							// writing a corner delay, and iCount restarts the corner count.
							if(poCommand.Opcode == LECOpcodes.JumpAbs)
							{
								beginmark = null;
								dblStartAngle = 0;
								iCount = 1;
							}

							// Makes sure slot 2 exists, so the layout becomes X, Y, corner delay,
							// low length, high length, then the delay.
							if(poCommand.Parameters.Count==2)
							{
								poCommand.Parameters.Add((short)0);
							}

							short sHiLength = 0;
							short sLoLength = 0;
							if(distance > 0)
							{
								// Splits the 32-bit distance into 16-bit halves, so 70000 gives
								// high 1 and low 4464.
								sHiLength = (short)((distance & 0xFFFF0000)>>16);
								sLoLength = (short)(distance & 0x0000FFFF);
							}

							poCommand.Parameters.Add(sLoLength);
							poCommand.Parameters.Add(sHiLength);

							if(beginmark != null)
							{
								if(bVariablePolyDelay)
								{
									double dblAngle = CalcAngle((short)beginmark.Parameters[0],
										(short)beginmark.Parameters[1],
										(short)poCommand.Parameters[0],
										(short)poCommand.Parameters[1]);
									// iCount above 2 means beginmark sits between two segments of
									// one path; the first segment after a jump has no corner
									// before it.
									if(iCount > 2)
									{
										// Differences over 180 are taken the other way round, so
										// 350 to 10 degrees counts as 20.
										double dblAngleDif = (dblStartAngle>dblAngle)?(dblStartAngle - dblAngle):(dblAngle - dblStartAngle);
										if(dblAngleDif>180)
											dblAngleDif = 360 - dblAngleDif;
										// The corner delay is written into the previous move, at
										// its corner-delay slot 2.
										beginmark.Parameters[2] = (short)(CalcScaleDelay(dblAngleDif) * sPolyDelay);
									}
									// This segment's direction becomes the reference for the next
									// corner. For example, 0 followed by 90 gives scale 1, which
									// is the full sPolyDelay.
									dblStartAngle = dblAngle;
								}
								else
								{
									if(iCount>2)
										beginmark.Parameters[2] = sPolyDelay;
								}
							}

							if(poCommand.Opcode==LECOpcodes.JumpAbs)
							{
								// With intercept 100, jump delay 300, slope 1000 and distance 500,
								// this gives 500*200/1000 = 100; jumps of at least sSlope take
								// sJumpDelay.
								if((distance!=0)&&(bVariableJumpDelay!=false)&&(distance<sSlope))
								{
									// Short jumps below the slope get a delay in proportion to
									// their length; the product is divided last, so it keeps
									// its fraction of the delay range.
									poCommand.Parameters.Add((short)(distance*(sJumpDelay-sIntercept)/sSlope));
								}
								else
								{
									poCommand.Parameters.Add(sJumpDelay);
								}
							}
							else
							{
								poCommand.Parameters.Add(sMarkDelay);
							}
							beginmark = poCommand;
							iCount++;
							break;
						}
				}
				idx++;
			}

			// Removes entries from the highest recorded index down, so the earlier indices still
			// match their entries.
			for(int i=lstDelete.Count;i!=0;i--)
			{
				m_lstInstructions.RemoveAt((int)lstDelete[i-1]);
			}
			m_bProcessCommands = true;
		}

		public void JobCommandsToObject(ArrayList jobCommands)
		{
			foreach(AtCommand poCommand in jobCommands)
			{
				m_lstInstructions.Add(poCommand);
			}
		}
	}
}
