using ElvoLor;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace RendaRix
{
	/// <summary>
	/// 
	/// RendaRixImageViewer
	/// 
	/// This class implements a graphics user control for
	/// reading images from the camera using LANVENO driver
	/// It has multithreaded capture and processing architecture 
	/// where image buffers are send to the viewer in a FrameReady
	/// event for processing.
	/// </summary>
	public partial class ImageViewer : UserControl
	{
		#region FrameBuffer class

		/// <summary>
		/// One raw camera frame passed from the capture thread to the processing thread and back
		/// again. Only three exist per capture, with Id 0 to 2.
		/// </summary>
		private class FrameBuffer
		{
			public int Id { get; }
			public byte[] Data { get; }

			public FrameBuffer(int id, byte[] data)
			{
				Id = id;
				Data = data;
			}
		}
		
		#endregion
		
		#region Fields

		/// <summary>
		/// Holds the stretched 8-bit pixels, one byte per pixel, before they are copied row by row
		/// into _bitmap.
		/// </summary>
		private byte[] _byteArrayIn; //image

		private Bitmap _bitmap;

		private bool _isCapturing;

		private Thread _captureTask;
		private Thread _processing;
		/// <summary>
		/// Empty buffers wait here for the capture thread. Filled ones wait in _buffers for the
		/// processing thread.
		/// </summary>
		private BlockingCollection<FrameBuffer> _freeBuffers;
		private BlockingCollection<FrameBuffer> _buffers;
		private CancellationTokenSource _cancelTokenSource;
		private uint _frameSize;
		private bool _callEvent = true;
		
		#endregion

		#region Properties

		public LanvenoBuffer Buffer { get; set; }

		public LanvenoProCamera Camera { get; set; }

		public int MinValue { get; set; }

		public int MaxValue { get; set; }

		/// <summary>
		/// Zoom never goes below 5, the same step as the image box's zoom increment.
		/// </summary>
		public int ZoomValue
		{
			get { return MainPicture.Zoom; }
			set
			{
				MainPicture.Zoom = Math.Max(5, value);
			}
		}

		public int FrameNum { get; private set; }

		public double FPS { get; private set; }
		
		public double FPSProc { get; private set; }
		
		private ImageBox MainPicture
		{
			get
			{
				return imageBox;
			}
		}

		#endregion

		#region Events

		public event EventHandler FrameReady;
		
		#endregion

		#region Constructors
		
		public ImageViewer()
		{
			InitializeComponent();

			// The 0 to 255 range takes the direct path in UpdateBuffer, with no stretch.
			MinValue = 0;
			MaxValue = 255;
			MainPicture.Zoom = 25;
		}
		
		#endregion
		
		#region Methods
		
		public void CaptureStart(int frames, bool immediate)
		{

			if (Camera == null)
			{
				throw new Exception("Camera object was not set");
			}

			if (_isCapturing)
			{
				throw new Exception("Camera is capturing");
			}

			FrameNum = 0;

			Buffer = Camera.CreateBuffer();
			Camera.CaptureStart(frames, immediate);

			CreateBitmap(Buffer);

			_cancelTokenSource = new CancellationTokenSource();
			
			_freeBuffers?.Dispose();
			_buffers?.Dispose();			
			// Capacity 3 matches the three buffers created below, so Add never waits on a full
			// queue.
			_freeBuffers = new BlockingCollection<FrameBuffer>(3);
			_buffers = new BlockingCollection<FrameBuffer>(3);
			
			// Size in bytes of one raw frame. With HDR it is doubled, then the metadata is added.
			// For example, 1000 frame bytes and 64 metadata bytes give 2064 with HDR.
			_frameSize = WrapperPro.FPRO_IMAGE_DIMENSIONS_TO_FRAMEBYTES(Camera.WIDTH, Camera.HEIGHT);
			if (Camera.IsHDR)
			{
				_frameSize *= 2; // HDR driver (v2.91) copies 2 images (16bit and 8bit) so we need to multiply by 2
			}

			_frameSize += Camera.MetaDataSize; // MetaData (Booleans, Integers, Text)

			_freeBuffers.Add(new FrameBuffer(0, new byte[_frameSize]));
			_freeBuffers.Add(new FrameBuffer(1, new byte[_frameSize]));
			_freeBuffers.Add(new FrameBuffer(2, new byte[_frameSize]));
			
			// Must be set before the threads start, or both loops exit at once.
			_isCapturing = true;

			_captureTask = new Thread(VideoThread);
			_captureTask.Start();
			
			_processing = new Thread(ProcessingThread);
			_processing.Start();
		}

		private void VideoThread()
		{
			var fpsCounter = new FpsCounter();
			fpsCounter.Start();

			// Camera is read once, so this loop keeps the same camera even if the property is
			// changed.
			var cam = Camera;
			while(_isCapturing && !_cancelTokenSource.IsCancellationRequested)
			{
				try
				{
					FrameBuffer frameBuffer;
					// Blocks until a free buffer arrives. Cancelling makes it throw, and the outer
					// catch then ends capture.
					if (!_freeBuffers.TryTake(out frameBuffer, -1, _cancelTokenSource.Token) &&
					    !_buffers.TryTake(out frameBuffer, -1, _cancelTokenSource.Token))
					{
						Thread.Sleep(100);
						continue;
					}

					try
					{
						// Only a zero return counts a frame, but the buffer is queued either way
						// so it still goes back to the pool.
						if (cam.GetVideoFrame(frameBuffer.Data, 0) == 0)
						{
							FrameNum++;
						}
					}
					catch (Exception e)
					{
						Trace.TraceError(e.Message);
						_isCapturing = false;
					}

					_buffers.Add(frameBuffer, _cancelTokenSource.Token);
					FPS = fpsCounter.Tick();
				}
				catch (Exception e)
				{
					Trace.WriteLine(e);
					_isCapturing = false;
				}
			}
		}

		private void ProcessingThread()
		{
			var fpsCounter = new FpsCounter();
			fpsCounter.Start();

			var cam = Camera;
			var width = cam.WIDTH;
			var height = cam.HEIGHT;
			// The scratch arrays are sized once per capture from the camera's width and height.
			var size = (int)(width * height);
			var buf1 = new ushort[size];
			var buf2 = new ushort[size];
			var frameBuffer = cam.FrameBuffer;
			try
			{
				while (_isCapturing && !_cancelTokenSource.IsCancellationRequested)
				{
					var buffer = _buffers.Take(_cancelTokenSource.Token);

					// A buffer taken just as capture is cancelled is dropped here without
					// processing.
					if (_cancelTokenSource.IsCancellationRequested)
					{
						break;
					}

					try
					{
						Camera.UnpackFrame(buffer.Data, buf1, buf2, width, height, true);

						// Copies only when the camera frame buffer exists and can hold a whole
						// frame.
						if ((frameBuffer != null) && (frameBuffer.Length >= buf1.Length))
						{
							buf1.CopyTo(frameBuffer, 0);
						}
						
						// The bitmap is drawn on the UI thread, so it is also written there.
						Invoke(new Action(() => UpdateBuffer(buf1, (int) width, (int) height)));

						// A listener that throws is logged here, so it does not stop processing.
						try
						{
							if (_callEvent)
							{
								// Raised on the processing thread, not on the UI thread.
								FrameReady?.Invoke(this, EventArgs.Empty);
							}
						}
						catch (Exception e)
						{
							Trace.WriteLine(e);
						}
					}
					catch (Exception e)
					{
						Trace.WriteLine(e);
						_isCapturing = false;
					}

					// Returned even after an unpack error, so the capture thread is not starved of
					// buffers.
					_freeBuffers.Add(buffer, _cancelTokenSource.Token);
					FPSProc = fpsCounter.Tick();
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine(e);
				_isCapturing = false;
			}
		}

		public void CaptureStop()
		{

			if (Camera == null)
			{
				throw new Exception("Camera object was not set");
			}

			if (!_isCapturing)
			{
				throw new Exception("Camera is not capturing");
			}

			// Cancel first so threads blocked in Take or Add wake up and leave their loops.
			_cancelTokenSource.Cancel();
			
			_isCapturing = false;

			Camera.CaptureStop();
		}

		private static void FillGrayscalePalette(Image bitmap)
		{

			// Palette returns a copy, so the edits only take effect when it is assigned back.
			var newPalette = bitmap.Palette;

			for (var i = 0; i < 256; i++)
			{
				newPalette.Entries[i] = Color.FromArgb(255, i, i, i);
			}

			bitmap.Palette = newPalette;
		}
		
		/// <summary>
		/// This function updates the dispalyed image buffer 
		/// requested externally - for backwards compatibility
		/// </summary>
		public void UpdateBuffer()
		{
			UpdateBuffer(Buffer);
		}
		
		/// <summary>
		/// This function updates the dispalyed image buffer 
		/// from provided buffer
		/// </summary>
		/// <param name="buffer">image buffer</param>
		public void UpdateBuffer(LanvenoBuffer buffer)
		{
			// Returns silently when there is no buffer or no image data.
			var imgData = buffer?.Image1D;
			if (imgData == null) // verify that we have image
			{
				return;
			}

			try
			{
				var width = (int)buffer.Width; // Frame width
				var height = (int)buffer.Height; // Frame height
				CreateBitmap(buffer); // create new image if it does not exist or dimensions has changed
				var scale = 1.0;
				// The stretch maps MinValue to 0 and MaxValue to 255. For Min 100 and Max 1100 the
				// scale is 0.255, so 600 becomes 127 and 50 becomes 0. If MinValue is not below
				// MaxValue, the scale stays 1.
				if (MinValue < MaxValue)
				{
					// incorporate minmax stretch						
					scale = (double)0xFF / (MaxValue - MinValue); // scaling factor
				}

				// Identity range: values above 255 are clipped and the rest are copied unchanged.
				if(MinValue == 0 && 0xFF == MaxValue)
				{
					for (var index = 0; index < imgData.Length; index++) // range of pixel values 
					{
						var val = imgData[index];
						if (val > 0xFF)
						{
							val = 0xFF;
						}
						_byteArrayIn[index] = (byte) val;
					}
				}
				else
				{
					for (var index = 0; index < imgData.Length; index++) // range of pixel values 
					{
						var val = scale * (imgData[index] - MinValue);
						if (val > 0xFF)
						{
							val = 0xFF;
						}
						if (val < 0)
						{
							val = 0;
						}
						_byteArrayIn[index] = (byte) val;
					}

				}

				// Lock background bitmap to obtain a pointer to its buffer
				var rectangle = new Rectangle(0, 0, width, height);
				var bitmapData = _bitmap.LockBits(rectangle, ImageLockMode.ReadWrite, _bitmap.PixelFormat);

				// For 8bpp indexed this is 1, so stride is the width in bytes.
				var sourceBytesPerPixel = Image.GetPixelFormatSize(_bitmap.PixelFormat) / 8; // Check image pixel format
				var stride = width * sourceBytesPerPixel;
				var destinationPointer = bitmapData.Scan0; // Pointer to buffer bytes
				// Bitmap rows are padded to a multiple of four bytes, so rows are copied one at a
				// time. A 1001-pixel row takes 1001 source bytes but advances 1004 in the bitmap.
				for (var y = 0; y < height; y++)
				{
					Marshal.Copy(_byteArrayIn, y * stride, destinationPointer, stride);
					destinationPointer += bitmapData.Stride;
				}

				_bitmap.UnlockBits(bitmapData); // Release buffer pointer
				MainPicture.Invalidate(); // Refresh image
			}

			catch (Exception ex)
			{
				Trace.TraceError(ex.Message);
			}
		}

		/// <summary>
		/// Processing-thread counterpart of UpdateBuffer(LanvenoBuffer), fed from the unpacked ushort
		/// frame with the same stretch.
		/// </summary>
		private void UpdateBuffer(ushort[] buffer, int width, int height)
		{
			if (buffer == null) // verify that we have image
			{
				return;
			}
			
			try
			{
				CreateBitmap(buffer, width, height); // create new image if it does not exist or dimensions has changed
				var scale = 1.0;
				if (MinValue < MaxValue)
				{
					// incorporate minmax stretch						
					scale = (double)0xFF / (MaxValue - MinValue); // scaling factor
				}

				if(MinValue == 0 && 0xFF == MaxValue)
				{
					for (var index = 0; index < buffer.Length; index++) // range of pixel values 
					{
						var val = buffer[index];
						if (val > 0xFF)
						{
							val = 0xFF;
						}
						_byteArrayIn[index] = (byte) val;
					}
				}
				else
				{
					for (var index = 0; index < buffer.Length; index++) // range of pixel values 
					{
						var val = scale * (buffer[index] - MinValue);
						if (val > 0xFF)
						{
							val = 0xFF;
						}
						if (val < 0)
						{
							val = 0;
						}
						_byteArrayIn[index] = (byte) val;
					}

				}

				// Lock background bitmap to obtain a pointer to its buffer
				var rectangle = new Rectangle(0, 0, width, height);
				var bitmapData = _bitmap.LockBits(rectangle, ImageLockMode.ReadWrite, _bitmap.PixelFormat);

				var sourceBytesPerPixel = Image.GetPixelFormatSize(_bitmap.PixelFormat) / 8; // Check image pixel format
				var stride = width * sourceBytesPerPixel;
				var destinationPointer = bitmapData.Scan0; // Pointer to buffer bytes
				for (var y = 0; y < height; y++)
				{
					Marshal.Copy(_byteArrayIn, y * stride, destinationPointer, stride);
					destinationPointer += bitmapData.Stride;
				}

				_bitmap.UnlockBits(bitmapData); // Release buffer pointer
				MainPicture.Invalidate(); // Refresh image
			}

			catch (Exception ex)
			{
				Trace.TraceError(ex.Message);
			}
		}

		private void CreateBitmap(LanvenoBuffer buffer)
		{
			// Extract frame width and height
			var width = (int)buffer.Width;
			var height = (int)buffer.Height;

			// Check if buffer was already allocated
			if ((_byteArrayIn != null) && 
			    (_byteArrayIn.Length >= buffer.Image1D.Length) &&
			    (_bitmap != null) && (_bitmap.Width == width) && (_bitmap.Height == height))
			{
				return;
			}
			
			// Allocate memory for image bytes
			_byteArrayIn = new byte[width * height];
			
			// Create Bitmap image and fill it with grayscale palette
			_bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
			FillGrayscalePalette(_bitmap);
			try
			{
				MainPicture.Image = _bitmap;
			}
			catch (Exception e)
			{
				Trace.TraceError(e.Message);
			}
		}
		
		private void CreateBitmap(ushort[] buffer, int width, int height)
		{
			// Check if buffer was already allocated
			if ((_byteArrayIn != null) && 
			    (_byteArrayIn.Length >= buffer.Length) &&
			    (_bitmap != null) && (_bitmap.Width == width) && (_bitmap.Height == height))
			{
				return;
			}
			
			// Allocate memory for image bytes
			_byteArrayIn = new byte[width * height];
			
			// Create Bitmap image and fill it with grayscale palette
			_bitmap = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
			FillGrayscalePalette(_bitmap);
			try
			{
				MainPicture.Image = _bitmap;
			}
			catch (Exception e)
			{
				Trace.TraceError(e.Message);
			}
		}
		
		#endregion

	}
}
