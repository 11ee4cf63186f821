/*
 * Parses a binary signature blob. Each field is read in order through a shared index that is
 * passed by ref and advanced by each read: first a marker string, then length-prefixed ASCII
 * signer fields and the owner, then dimensions, a Unix-seconds signing time with a seconds offset,
 * and finally either an IV plus an encrypted payload or the plain stroke payload.
 * GetSignatureImage decodes a stroke payload into a bitmap, and SaveAsSIGFile writes the same
 * strokes as a text file. RebuildSigBlob reuses the header offset recorded during parsing, so it
 * only makes sense on an instance built from the same blob. The constructor and the public methods
 * catch exceptions and store a message in _errorMessage instead of throwing.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Collections;

namespace SigUtil
{
	// Summary:
	//		Signature Data
	public class SignatureData
	{
		#region Private Varibales
		/// <summary>
		/// Expected marker; IsValidStream compares the blob's leading length and text against it.
		/// </summary>
		private string SignatureId = "$VPAD$2.0$";
		private string _owner 		=	string.Empty;
		private int _width 			=	0;
		private int _height			=	0;
		private DateTime _utcTimeStamp = System.DateTime.MinValue;
		private long _signingTime				=	0;
		private int _timeOffset	=	0;
		private TimeSpan _tsOffset		=	new TimeSpan();
		private DateTime _localTimeStamp= System.DateTime.MinValue;
		/// <summary>
		/// Stroke point arrays, filled only by GetSignatureImage, so NoOfStrokes is 0 until that
		/// method runs.
		/// </summary>
		private ArrayList _lines = new ArrayList();
		private string _sFirstName	= string.Empty;
		private string _sLastName	= string.Empty;
		private	string _seMail		= string.Empty;
		private	string _sLocation	= string.Empty;
		private	string _watermarkFilePath	= string.Empty;
		/// <summary>
		/// Pen width used by GetSignatureImage; callers can change it through the LineWidth setter
		/// before drawing.
		/// </summary>
		private	short  _lineWidth	= 3;
		private string _errorMessage = string.Empty;
		/// <summary>
		/// Bounding box of the decoded points. GetSignatureImage recomputes it each time it is
		/// called.
		/// </summary>
		private int maxWidth = 0;
		private int minWidth = 0;
		private int maxHeight = 0;
		private int minHeight = 0;
		private byte[] _sKeyIV = null;
		/// <summary>
		/// Offset where the key-length field starts; RebuildSigBlob copies every byte before it
		/// unchanged.
		/// </summary>
		private int _keyLengthIndex = 0;
		private int _sKeyIVLength = 0;
		private byte[] _rawDataBytes = null;
		private bool _bEncrypted = false;
		#endregion
		
		#region Constructors
		// Summary:
		//		Signature Data
		// Parameters:
		//		bits	raw signature data
		public SignatureData(byte[] bits)
		{
	        // Any read past the end or any bad length lands in the catch below, so construction
	        // never throws and fields not yet read keep their defaults.
	        try
	        {
	            int bitsIndex = 0;
	            if (!IsValidStream(bits, ref bitsIndex)) throw(new Exception("Invalid signature data"));

				// Read first name 
				int sNameLen = BitMapper.GetInt32(bits, ref bitsIndex);
				// A zero or negative length leaves the field as an empty string.
				if(sNameLen>0)
				{
					byte[] sName = BitMapper.GetBytes(bits, ref bitsIndex, sNameLen);
					_sFirstName = Encoding.ASCII.GetString(sName, 0, sNameLen);
				}

				// Read last name 
				int lNameLen = BitMapper.GetInt32(bits, ref bitsIndex);
				if(lNameLen>0)
				{
					byte[] lName = BitMapper.GetBytes(bits, ref bitsIndex, lNameLen);
					_sLastName = Encoding.ASCII.GetString(lName, 0, lNameLen);
				}

				// Read e-Mail 
				int eMailLen = BitMapper.GetInt32(bits, ref bitsIndex);
				if(eMailLen>0)
				{
					byte[] eMail = BitMapper.GetBytes(bits, ref bitsIndex, eMailLen);
					_seMail = Encoding.ASCII.GetString(eMail, 0, eMailLen);
				}

				// Read location 
				int locationLen = BitMapper.GetInt32(bits, ref bitsIndex);
				if(locationLen>0)
				{
					byte[] location = BitMapper.GetBytes(bits, ref bitsIndex, locationLen);
					_sLocation = Encoding.ASCII.GetString(location, 0, locationLen);
				}
                
                // Read owner length
                int ownerLen = BitMapper.GetInt32(bits, ref bitsIndex);
                
                // Read owner 
                byte[] owner = BitMapper.GetBytes(bits, ref bitsIndex, ownerLen);
                // The owner length is not checked here: zero gives an empty string, and a negative
                // length makes GetBytes throw, which the catch handles.
                _owner = Encoding.ASCII.GetString(owner, 0, ownerLen);
                
                _width = BitMapper.GetInt32(bits, ref bitsIndex);
                _height  = BitMapper.GetInt32(bits, ref bitsIndex);
                _signingTime = BitMapper.GetInt64(bits, ref bitsIndex);
                // The stored value is seconds since 1970 UTC.
                _utcTimeStamp = Time_T2DateTime(_signingTime);
                _timeOffset = BitMapper.GetInt32(bits, ref bitsIndex); // in seconds
                
                // convert to 100-nanosecond
                long tO = Convert.ToInt64(_timeOffset) * 10000000;
                // Seconds become 100-nanosecond ticks, e.g. 3600 s becomes 36,000,000,000 ticks,
                // which is one hour.
                _tsOffset = new TimeSpan(tO);
                _localTimeStamp = _utcTimeStamp.Add(_tsOffset);
                
                // Records where the tail starts before reading it, so RebuildSigBlob can replace
                // everything from here on.
                _keyLengthIndex = bitsIndex;
                _sKeyIVLength = BitMapper.GetInt32(bits, ref bitsIndex);
                // A positive key length marks an encrypted blob; zero or negative means the stroke
                // payload follows directly.
                if (_sKeyIVLength > 0)
                {
                	// AES Encrypted
					// Read IV key 
					_sKeyIV = BitMapper.GetBytes(bits, ref bitsIndex, _sKeyIVLength);
					_bEncrypted = true;
                	
					// In the encrypted case this length bounds the payload that is copied.
					int vectorLen = BitMapper.GetInt32(bits, ref bitsIndex);
					// Set encrypted data bytes
					_rawDataBytes = BitMapper.GetBytes(bits, ref bitsIndex, vectorLen);
                }
                else
                {
                   	// Not encrypted
                   	_bEncrypted = false;
					// In the plain case the payload copied runs from just after this length field
					// to the end of the array, and bitsIndex is not advanced.
					int vectorLen = BitMapper.GetInt32(bits, ref bitsIndex);
					// Set raw data bytes
					_rawDataBytes = BitMapper.GetBytesForEncryption(bits, bitsIndex, bits.Length - bitsIndex);
                }
	        }
	        catch(Exception ex)
	        {
	        	_errorMessage = "An exception occured during the processing of the Signature Data. Error Message is :" + ex.Message;
	        }
		}
		#endregion
		
		#region Public Properties
		public string SignerFirstName
		{
			get
			{
				return _sFirstName;
			}
		}

		public string SignerLastName
		{
			get
			{
				return _sLastName;
			}
		}

		public string SignereMail
		{
			get
			{
				return _seMail;
			}
		}

		public string SignerLocation
		{
			get
			{
				return _sLocation;
			}
		}
		
		public string WaterMarkFilePath
		{
			set
			{
				_watermarkFilePath = value;
			}
		}
		
		public short LineWidth
		{
			set
			{
				_lineWidth = value;
			}
		}

		public DateTime UTCTimeStamp
		{
			get
			{
				return _utcTimeStamp;
			}
		}

		public long SigningTime
		{
			get
			{
				return _signingTime;
			}
		}
		
		public DateTime LocalTimeStamp
		{
			get
			{
				return _localTimeStamp;
			}
		}

		/// <summary>
		/// Counts the strokes decoded by the last GetSignatureImage call.
		/// </summary>
		public int NoOfStrokes
		{
			get
			{
				return _lines.Count;
			}
		}

		/// <summary>
		/// Holds the header width until GetSignatureImage overwrites it with the padded
		/// bounding-box width.
		/// </summary>
		public int SignWidth
		{
			get
			{
				return _width; 
			}
		}

		public int SignHeight
		{
			get
			{
				return _height; 
			}
		}
		
		public string Owner
		{
			get
			{
				return _owner;
			}
		}
		
		public TimeSpan TSOffset
		{
			get
			{
				return _tsOffset;
			}
		}
		
		public bool IsEncrypted
		{
			get
			{
				return _bEncrypted;
			}
		}

		/// <summary>
		/// Null unless the blob was encrypted.
		/// </summary>
		public byte[] KeyIV
		{
			get
			{
				return _sKeyIV;
			}
		}
		
		/// <summary>
		/// Holds the encrypted payload when IsEncrypted is true, otherwise the stroke payload that
		/// GetSignatureImage and SaveAsSIGFile accept.
		/// </summary>
		public byte[] RawDataBytes
		{
			get
			{
				return _rawDataBytes;
			}
		}
		
		
		#endregion
		
		#region Public Methods
		
		/// <summary>
		/// Win32 import from kernel32, so it only resolves on Windows.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern void OutputDebugString(string message);

		#endregion
		
		#region Private Methods
		// Summary:
		//		Validates the data's signature
		// Parameters:
		//		bits	raw signature data
		//		bitsIndex reference
		// Returns:
		//		true if data is valid signature data
		private bool IsValidStream(byte[] bits, ref int bitsIndex)
		{
			bool bIsValid = false;
			int len = BitMapper.GetInt32(bits, ref bitsIndex);
			// The bytes are read only when the length prefix equals the marker length, so a
			// mismatched prefix fails without consuming text.
			if (len == SignatureId.Length)
			{
				byte[] sig = BitMapper.GetBytes(bits, ref bitsIndex, len);
				if (Encoding.ASCII.GetString(sig, 0, len) == SignatureId)
				{
					bIsValid = true;
				}
			}
			return bIsValid;
		}

		/// <summary>
		/// Converts Unix seconds to UTC by scaling to ticks and adding the 1970 file-time base;
		/// e.g. 86400 gives 1970-01-02 00:00 UTC.
		/// </summary>
		private DateTime Time_T2DateTime(long time_t)
		{
			// 116444736000000000 is 1970-01-01 00:00:00 in 100-nanosecond file time units
			return (DateTime.FromFileTimeUtc((10000000 * time_t + 116444736000000000)));
		}

		/// <summary>
		/// Rejects a count whose items of itemSize bytes could not fit in the remaining bytes,
		/// before an array is allocated. For example, 100 bytes left with 16-byte points allows at
		/// most 6 points. Strokes use size 4 because each one holds at least its point-count field.
		/// </summary>
		private static void CheckCount(byte[] bits, int bitsIndex, int count, int itemSize)
		{
			if (count < 0 || count > (bits.Length - bitsIndex) / itemSize)
				throw new ArgumentOutOfRangeException("count");
		}

		/// <summary>
		/// Decodes the stroke payload (a stroke count, then per stroke a point count and four ints
		/// per point), shifts the points to the padded bounding box and scales them into a width by
		/// height bitmap. It replaces _lines, _width and _height, uses the watermark path and line
		/// width set beforehand, and returns null on failure.
		/// </summary>
		public Bitmap GetSignatureImage(byte[] RawDataBytes, System.Drawing.Color lncolor, System.Drawing.Color bkcolor, int width, int height, bool bCenter, bool bTransparency, bool bMaxUpScaleFactor, float fUpScalePercent)
		{
	        try
	        {
		        int bitsIndex = 0;		        
		        
				int lineCount = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
				CheckCount(RawDataBytes, bitsIndex, lineCount, 4);
				_lines = new ArrayList(lineCount);
	            for (int i=0;i < lineCount; i++)	            	
	            {
					int pointCount = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
					CheckCount(RawDataBytes, bitsIndex, pointCount, 16);
					System.Drawing.Point[] points = new Point[pointCount];
					
		            for (int j=0; j<pointCount; j++)
					{
						points[j].X = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
						points[j].Y = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
						// Pressure and angle are read only so that each point consumes its full 16
						// bytes.
						BitMapper.GetInt32(RawDataBytes, ref bitsIndex); // pressure
						BitMapper.GetInt32(RawDataBytes, ref bitsIndex); // angle
						
					    // The first point of the first stroke seeds the bounding box; after that
					    // it only grows.
					    if (j == 0 && i == 0)
					    {					    	
							maxWidth = points[j].X;
							minWidth = points[j].X;
							maxHeight = points[j].Y;
							minHeight = points[j].Y;
					    }
					    else
					    {					    	
							if (points[j].X > maxWidth)
							{
								maxWidth = points[j].X;
							}
							else if (points[j].X < minWidth)
							{
								minWidth = points[j].X;
							}
						    
							if (points[j].Y > maxHeight)
							{
								maxHeight = points[j].Y;
							}
							else if (points[j].Y < minHeight)
							{
								minHeight = points[j].Y;
							}
					    }
					} // j
					_lines.Add(points);
	            } // i
				
				// Pads the box by one unit on each side, but the minimum stops at 1. For example,
				// X values from 10 to 50 give minWidth 9, maxWidth 51 and _width 42.
				if (minHeight > 1)
					minHeight--;
				
				if (minWidth > 1)
					minWidth--;
				
			    maxWidth++;
				maxHeight++;
				
				_width = maxWidth - minWidth;
				_height = maxHeight - minHeight;
	
				foreach (Point[] points in _lines)
				{
					if ((points != null) && (points.Length > 0)) 
					{
					    for (int i=0; i<points.Length; i++) 
					    {
							// Moves points so the box corner becomes the origin, with any negative
							// result clamped to 0.
							int x = points[i].X - minWidth; 
							int y = points[i].Y - minHeight; 
							if (x < 0)
							{
								x = 0;
							}
						    if (y < 0)
						    {
						    	y = 0;
						    }
							points[i].X = x; 
							points[i].Y = y; 
					    } // i
					} // if
				} //foreach
				
				// The bitmap takes the size the caller asked for, not the signature size; the
				// strokes are scaled to fit it.
				Bitmap stkRender = new Bitmap(width, height);
				
				if (bTransparency)
				{
					// Transparency
					stkRender.MakeTransparent(bkcolor);
				}
				
				Graphics objGraphics = System.Drawing.Graphics.FromImage(stkRender);
				
				System.Drawing.Pen objPen = new System.Drawing.Pen(lncolor, _lineWidth);	
				if (bTransparency)
				{
					// Transparency
					objGraphics.Clear(System.Drawing.Color.Transparent);
				}
				else
				{
					objGraphics.Clear(bkcolor);
				}				
				
				objGraphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
				if (!string.IsNullOrEmpty(_watermarkFilePath))
				{
					// Fits the watermark inside the bitmap with its aspect kept, at 97% of the
					// fitting scale, and centres it. For example, a 200x200 image on a 400x200
					// bitmap uses ratio 0.97, drawn 194x194 at offset (103, 3).
					System.Drawing.Image watermarkFile = System.Drawing.Image.FromFile(_watermarkFilePath);					
					float ratioWidth = (float)(stkRender.Width)/(float)(watermarkFile.Width);
					float ratioHeight = (float)(stkRender.Height)/(float)(watermarkFile.Height);
					float ratio = ratioWidth;
					if (ratioWidth > ratioHeight)
					{
						ratio = ratioHeight;
					}						
					ratio = ratio * 0.97f;
					int scaledWidth = Convert.ToInt32(watermarkFile.Width * ratio);
					int scaledHeight = Convert.ToInt32(watermarkFile.Height * ratio);					
					int xOffset = (int)Math.Round((stkRender.Width - (watermarkFile.Width * ratio)) / 2);
					int yOffset = (int)Math.Round((stkRender.Height - (watermarkFile.Height * ratio)) / 2);					
					objGraphics.DrawImage(watermarkFile, xOffset, yOffset, scaledWidth, scaledHeight);												
					watermarkFile.Dispose();
				}
				
				// Found ratio to keep the scaling proportional for both X and Y directions
				float ratioX = (float)(stkRender.Width) / (float)(_width);
				float ratioY = (float)(stkRender.Height) / (float)(_height);
				
				// Uses the smaller ratio so the whole signature fits in both directions.
				float ratioV = ratioX;
				if (ratioX > ratioY)
				{
					ratioV = ratioY;
				}

				// Upscale 
				if (ratioV > 1)
				{
					if (bMaxUpScaleFactor)
					{
						float dMaxScale = Convert.ToSingle(fUpScalePercent)/100;
						if (dMaxScale == 0)
						{
							ratioV = 1;
						}
						else
						{
							if (dMaxScale > 1)
							{
								dMaxScale = 1;
							}
							ratioV *= dMaxScale;
						}
						
						if (ratioV < 1)
						{
							// ratioV must be at least 1
							ratioV = 1;
						}
					} // if					
				} // if
				
				// Shrinks the scale by 3% to leave a margin around the strokes.
				ratioV = ratioV * 0.97f;
				
				// Centering it
				int XvOffset = (int)Math.Round((stkRender.Width - (_width * ratioV))/2/ratioV);
				int YvOffset = (int)Math.Round((stkRender.Height - (_height * ratioV))/2/ratioV);
				
				System.Drawing.Drawing2D.Matrix objMatrix = new System.Drawing.Drawing2D.Matrix();
				objMatrix.Scale(ratioV, ratioV);
				// Set the transformation matrix
				objGraphics.Transform = objMatrix;

				// Centring happens only when requested and when there is spare room on at least
				// one axis.
				if ((XvOffset > 0) || (YvOffset > 0))
				{
					if (bCenter)
					{
						objGraphics.TranslateTransform(XvOffset, YvOffset);		
					}
				}
				
				foreach (Point[] points in _lines)
				{
					// DrawCurve needs at least two points, so single-point strokes are not drawn.
					if ((points != null) && (points.Length > 1)) 
					{
						objGraphics.DrawCurve(objPen, points, 0.5f);						
					}
				} //foreach
				
				// The graphics and pen are released here; the caller owns the returned bitmap.
				objGraphics.Dispose();
				objPen.Dispose();
				
				return stkRender;
	        }
	        catch(Exception ex)
	        {
	        	_errorMessage = "An exception occured during the processing of generating a signature image. Error Message is :" + ex.Message;
	        	return null;
	        }			
		}
		
		
		#region Array rebuilding methods

		/// <summary>
		/// Builds a new blob from the first _keyLengthIndex bytes of SquiggleBytes, then the IV
		/// length and IV, then the payload length and payload. For example, a header offset of 120,
		/// a 32-byte IV and a 500-byte payload give 120+4+32+4+500 = 660 bytes. The lengths are
		/// written with BitConverter, matching how GetInt32 reads them.
		/// </summary>
		public byte[] RebuildSigBlob(byte[] EncryptedRawBytes, byte[] SquiggleBytes, byte[] sKeyIV)
		{
			try
			{
				byte[] newSigBlobBytes = new byte[_keyLengthIndex + 4 + sKeyIV.Length + 4 + EncryptedRawBytes.Length];
				
				int index = _keyLengthIndex;
				// 1. Copy first header data, unchanged
				System.Buffer.BlockCopy(SquiggleBytes, 0, newSigBlobBytes, 0, index);
				
				// 2. Copy the KeyIV length + KeyIV
				System.Buffer.BlockCopy(BitConverter.GetBytes(sKeyIV.Length), 0, newSigBlobBytes, index, 4);
				index += 4;
				System.Buffer.BlockCopy(sKeyIV, 0, newSigBlobBytes, index, sKeyIV.Length);
				index += sKeyIV.Length;
				
				// 3. Copy the encrypted raw data length + encrypted raw data
				System.Buffer.BlockCopy(BitConverter.GetBytes(EncryptedRawBytes.Length), 0, newSigBlobBytes, index, 4);
				index += 4;
				System.Buffer.BlockCopy(EncryptedRawBytes, 0, newSigBlobBytes, index, EncryptedRawBytes.Length);
				
				return newSigBlobBytes;
			}
	        catch(Exception ex)
	        {
	        	_errorMessage = "An exception occured during the rebuilding of the Signature Blob. Error Message is :" + ex.Message;
	        	return null;
	        }
        
		}

		#endregion
		
		#region Save As SIG File
		
		/// <summary>
		/// Writes the strokes as text: the total point count, the stroke count, one X and Y line
		/// per point, then each stroke's starting point index. For example, strokes of 3 and 5
		/// points give 8, 2, eight coordinate lines, then 0 and 3. The first pass checks the counts
		/// and gathers the totals before the file is created, so a malformed payload fails without
		/// leaving a file.
		/// </summary>
		public bool SaveAsSIGFile(byte[] RawDataBytes, string strSIGFilePath)
		{
	        try
	        {
		        int bitsIndex = 0;		        
				int nLeft = 0;
				int nInfo = 0;
				
				int strokeCount = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
				CheckCount(RawDataBytes, bitsIndex, strokeCount, 4);
				System.Collections.ArrayList Layer = new ArrayList(strokeCount);
				System.Collections.ArrayList StrokeIndex = new System.Collections.ArrayList(Layer);

	            for (int i=0;i < strokeCount; i++)	            	
	            {
					int pointCount = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
					CheckCount(RawDataBytes, bitsIndex, pointCount, 16);
					Point[] points = new Point[pointCount];
					nLeft += pointCount;
					
					// Stores the running point total before adding this stroke, which is the
					// stroke's first point index.
					StrokeIndex.Add(nInfo);
					nInfo += pointCount;
					
					for (int j=0; j < pointCount; j++)
					{
						points[j].X = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
						points[j].Y = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
						BitMapper.GetInt32(RawDataBytes, ref bitsIndex); // pressure
						BitMapper.GetInt32(RawDataBytes, ref bitsIndex); // angle
					}
	            }
				
		        using (StreamWriter sigFile = File.CreateText(strSIGFilePath))
		        {
			        sigFile.WriteLine(nLeft.ToString());
			        sigFile.WriteLine(strokeCount.ToString());
			        
			        // Restarts just after the 4-byte stroke count to read the points a second
			        // time, now writing them out.
			        bitsIndex = 4;
			        
					for (int i=0;i < strokeCount; i++)	            	
		            {
						int pointCount = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
						Point[] points = new Point[pointCount];
						
						for (int j=0; j < pointCount; j++)
						{
							points[j].X = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
							points[j].Y = BitMapper.GetInt32(RawDataBytes, ref bitsIndex);
							BitMapper.GetInt32(RawDataBytes, ref bitsIndex); // pressure
							BitMapper.GetInt32(RawDataBytes, ref bitsIndex); // angle
							
							sigFile.WriteLine(points[j].X.ToString() + "    " + points[j].Y.ToString());
						}
		            }
			        
					for (int i=0; i < StrokeIndex.Count;i++)
			        {
			        	sigFile.WriteLine(StrokeIndex[i].ToString());
			        }
			        
			        sigFile.Close();
		        }
		        
				return true;
			}
	        catch(Exception ex)
	        {
	        	_errorMessage = "An exception occured during the rebuilding of the Signature Blob. Error Message is :" + ex.Message;
	        	return false;
	        }
        
		}

		#endregion


		#endregion
	}

	// Summary:
	//		Helper class to convert bytes to ints and back
	internal class BitMapper
	{
		// Summary:
		//		Writes int to stream
		// Parameters:
		//		stream the stream
		//		data the value
		public static void WriteInt32(MemoryStream stream, int data)
		{
			// Marshal.SizeOf gives 4 here and 8 in WriteInt64, so the whole BitConverter array is
			// written.
			stream.Write(System.BitConverter.GetBytes(data), 0, Marshal.SizeOf(data));
		}
		
		// Summary:
		//		Writes long to stream
		// Parameters:
		//		stream the stream
		//		data the value
		public static void WriteInt64(MemoryStream stream, Int64 data)
		{
			stream.Write(System.BitConverter.GetBytes(data), 0, Marshal.SizeOf(data));
		}

		// Summary:
		//		Writes a string to stream
		// Parameters:
		//		stream the stream
		//		data a string
		public static void WriteString(MemoryStream stream, string data)
		{
			// Writes the character count as the length prefix; ASCII encodes one byte per
			// character, so the count matches the bytes written, in the layout the constructor
			// reads.
			WriteInt32(stream, data.Length);
			stream.Write(Encoding.ASCII.GetBytes(data), 0, data.Length);
		}
		// Summary:
		//		Gets a int from a byte stream beginning at bitIndex. Also increments bitsIndex by the length of the int
		// Parameters:
		//		bits the byte array
		//		bitsIndex index to start reading
		// Returns:
		//		the int read
		public static int GetInt32(byte[] bits, ref int bitsIndex)
		{
			// BitConverter throws when fewer than four bytes remain from bitsIndex; otherwise the
			// index moves forward 4.
			int val = BitConverter.ToInt32(bits, bitsIndex);
			bitsIndex += Marshal.SizeOf(val);
			return val;
		}
		// Summary:
		//		Gets a long from a byte stream beginning at bitIndex. Also increments bitsIndex by the length of the long
		// Parameters:
		//		bits the byte array
		//		bitsIndex index to start reading
		// Returns:
		//		the long read
		public static Int64 GetInt64(byte[] bits, ref int bitsIndex)
		{
			Int64 val = BitConverter.ToInt64(bits, bitsIndex);
			bitsIndex += Marshal.SizeOf(val);
			return val;
		}


		// Summary:
		//		Gets a sequence of bytes from a byte stream beginning at bitIndex. Also increments bitsIndex by the length of the bytes
		// Parameters:
		//		bits the byte array
		//		bitsIndex index to start reading
		//		length of bytes to read
		// Returns:
		//		a byte array read from a location in a byte array
		public static byte[] GetBytes(byte[] bits, ref int bitsIndex, int length)
		{
			// Refuses negative values and reads past the end before copying, so a bad length
			// prefix becomes an exception instead of a wrong allocation.
			if (length < 0 || bitsIndex < 0 || length > bits.Length - bitsIndex)
				throw new ArgumentOutOfRangeException("length");
			byte[] bytes = new byte[length];
			System.Buffer.BlockCopy(bits, bitsIndex, bytes, 0, length);
			bitsIndex += length;
			return bytes;
		}
		
		// Summary:
		//		Gets a sequence of bytes from a byte stream beginning at bitIndex. 
		// Parameters:
		//		bits the byte array
		//		bitsIndex index to start reading
		//		length of bytes to read
		// Returns:
		//		a byte array read from a location in a byte array
		public static byte[] GetBytesForEncryption(byte[] bits, int bitsIndex, int length)
		{
			// Same checks and copy as GetBytes, but bitsIndex is passed by value, so the caller's
			// index does not move.
			if (length < 0 || bitsIndex < 0 || length > bits.Length - bitsIndex)
				throw new ArgumentOutOfRangeException("length");
			byte[] bytes = new byte[length];
			System.Buffer.BlockCopy(bits, bitsIndex, bytes, 0, length);
			return bytes;
		}
	}
}
