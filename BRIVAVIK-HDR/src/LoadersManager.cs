/*
 * Manages the set of image Loaders handed to HDREngine: one Loader per input file, plus a second
 * Loader on the same file (its third constructor argument true) when a single raw file is given,
 * or after loading when the set is ARW. LoadImages must run before any member that reads
 * ImageData; Resize, Align and Deghosting then work either through ThreadsAction or by passing
 * images through two reused buffers to HDREngine. Status starts at Success, and any failure sets
 * it to Error, after which Sort, Resize, Align and Deghosting return at once. One Loader can sit
 * in two pairs, one Lightness and one Color, so per-loader work and disposal filter on Lightness.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
namespace WELLEVIK
{
	public class LoadersManager : IEnumerable, IDisposable
	{
		private List<LoaderPair> _Loaders = new List<LoaderPair>();
		private IProgress _Progress;
		/// <summary>
		/// Pointer to a StatusOperation supplied by HDREngine.GetStatusPointer in the constructor;
		/// Align bumps its Counter once per image copied and once per image rotated.
		/// </summary>
		private unsafe StatusOperation* NStatus;

		private ColorSpace _RawColorSpace;
		private int _NoiseReduction;
		
		/// <summary>
		/// Set when a lone raw file was duplicated in the constructor; it stops LoadImages from
		/// adding the ARW extra Loader a second time.
		/// </summary>
		private bool recover = false;

		public LoadersManager(IEnumerable<string> files, ColorSpace rawColorSpace, int noiseReduction) : this(files, rawColorSpace, noiseReduction, null)
		{
			
		}
		
		public unsafe LoadersManager(IEnumerable<string> files, ColorSpace rawColorSpace, int noiseReduction, IProgress progress)
		{
			Status = OperationStatus.Success;
			_Progress = progress;
			
			_RawColorSpace = rawColorSpace;
			_NoiseReduction = noiseReduction;
			
			// files is enumerated twice, first only to count it, so the single-raw-file case
			// checks the input count rather than the list.
			int n = 0;
			foreach (string file in files) n++;
			
			foreach (string file in files)
			{
				_Loaders.Add(new LoaderPair() {Loader = new Loader(file, rawColorSpace, false, noiseReduction)});
			}
			
			if (n == 1 && Types.IsRaw(_Loaders[0].Loader.FileName))
			{
				_Loaders.Add(new LoaderPair() {Loader = new Loader(_Loaders[0].Loader.FileName, rawColorSpace, true, noiseReduction)});
				recover = true;
			}
			
			// NStatus is a field of a movable object, so it is pinned while the engine writes the
			// pointer into it.
			fixed(StatusOperation ** v = &NStatus) HDREngine.GetStatusPointer(v);
		}
		
		#region Public

		public List<LoaderPair> Loaders
		{
			get { return _Loaders; }
		}
		
		public OperationStatus Status { get; private set; }
		
		public ImageType ImageType { get { return _Loaders[0].Loader.ImageData.ImageType; } }
		
		public ImageType LoadImageType { get { return _Loaders[0].Loader.ImageData.LoadImageType; } }

		public int Width { get { return _Loaders[0].Loader.ImageData.Width; } }
		
		public int Height { get { return _Loaders[0].Loader.ImageData.Height; } }
		
		public int Count { get { return _Loaders.Count; } }
		
		public byte[] Metadata { get { return _Loaders[0].Loader.ImageData.Metadata; } }
		
		public byte[] ColorProfileData { get { return _Loaders[0].Loader.ImageData.ColorProfileData; } }
		
		/// <summary>
		/// Runs action on every pair, with at most ProcessorCount threads alive at once, and
		/// returns only when all of them have finished. Each worker records its slot index in
		/// pair.Thread and clears that slot when done, which frees it for the next pair. A worker
		/// whose Loader ends in Error sets Status to Error.
		/// </summary>
		public void ThreadsAction(Action<LoaderPair> action)
		{
			Thread[] threads = new Thread[Environment.ProcessorCount];

			System.Threading.ParameterizedThreadStart threadStart = null;
			int n = 0;
			foreach (LoaderPair pair in _Loaders)
			{
				bool first = false;
				while (true)
				{
					if (threads[n] == null)
					{
						pair.Thread = n;
						if (threadStart == null) { threadStart = o => { LoaderPair lp = (LoaderPair)o; action(lp); if (lp.Loader.Status == OperationStatus.Error) Status = OperationStatus.Error; threads[lp.Thread] = null; }; }
						threads[n] = new Thread(threadStart);
						threads[n].Start(pair);

						first = true;
						break;
					}
					else if (++n == threads.Length)
					{
						n = 0;
						if (!first) Thread.Sleep(10);
						else first = false;
					}
				}
			}

			// Polls every 100 ms until every slot has been cleared by its worker.
			while (true)
			{
				bool flag = false;
				for (n = 0; n < threads.Length; n++)
					if (threads[n] != null)
					{
						flag = true;
						break;
					}
				if (!flag) break;
				Thread.Sleep(100);
			}
		}
		
		public void LoadImages()
		{
			ThreadsAction( lp =>
			              {
			              	lp.Loader.LoadImage();
			              	
			              	if (_Progress != null) _Progress.Increase();
			              	
			              });
			              
			              // Only on success is each multi-image Loader given a second pair with
			              // SelectedImage Color that shares the same Loader object.
			              if (Status == OperationStatus.Success)
			              {
			              	List<LoaderPair> list = new List<LoaderPair>();
			              	foreach (LoaderPair pair in _Loaders)
			              	{
			              		list.Add(pair);
			              		if (pair.Loader.ImageData.ImagesCount > 1) list.Add(new LoaderPair() {Loader = pair.Loader, SelectedImage = SelectedImage.Color});
			              	}
			              	_Loaders = list;
			              }
			              	
						  Sort();
						  
						  // After the descending sort, the last pair has the lowest Average, so
						  // for ARW input an extra Loader (third argument true) is built from that
						  // file. It is loaded on this thread and appended unsorted, followed by
						  // its Color pair when it holds more than one image.
						  if (!recover && ImageType == ImageType.ARW)
						  {
						  	Loader loader = new Loader(_Loaders[_Loaders.Count - 1].Loader.FileName, _RawColorSpace, true, _NoiseReduction);
						  	loader.LoadImage();
						  	if (_Progress != null) _Progress.Increase();
						  	_Loaders.Add(new LoaderPair() {Loader = loader});
						  	if (loader.ImageData.ImagesCount > 1) _Loaders.Add(new LoaderPair() {Loader = loader, SelectedImage = SelectedImage.Color});
						  }
		}
		
		/// <summary>
		/// Orders pairs by the Average of their selected image, brightest first; SortN gives the
		/// reverse order. List.Sort is not stable, so pairs with equal averages may swap.
		/// </summary>
		public void Sort()
		{
			if (Status == OperationStatus.Error) return;
			_Loaders.Sort((v1, v2) => - ( v1.Loader.ImageData.Average[(int)v1.SelectedImage].CompareTo(v2.Loader.ImageData.Average[(int)v2.SelectedImage]) ));
		}
		
		public void SortN()
		{
			if (Status == OperationStatus.Error) return;
			_Loaders.Sort((v1, v2) => v1.Loader.ImageData.Average[(int)v1.SelectedImage].CompareTo(v2.Loader.ImageData.Average[(int)v2.SelectedImage]));
		}
		
		public void Resize(int scale)
		{
			if (Status == OperationStatus.Error) return;
			// Only Lightness pairs act, so a Loader shared with a Color pair is resized once.
			ThreadsAction(lp => { if (lp.SelectedImage == SelectedImage.Lightness) lp.Loader.ResizeImage(scale); } );
		}
		
		/// <summary>
		/// Aligns each Lightness image to the one before it in list order. The first image gets
		/// all-zero coordinates. The shared crop margins are then applied to every image before
		/// each one is rotated in parallel.
		/// </summary>
		public unsafe void Align()
		{
			if (Status == OperationStatus.Error) return;
			List<Loader> list = new List<Loader>();
			foreach (LoaderPair pair in _Loaders) if (pair.SelectedImage == SelectedImage.Lightness) list.Add(pair.Loader);
			
			// Needs at least two images; with zero or one there is nothing to align.
			if (list.Count < 2) return;
			MapBufferY buffer = null;
			MapBufferY buffer2 = null;
				try
				{

				Coordinates coordinates = new Coordinates() { X1 = 0, X2 = 0, X3 = 0, X4 = 0, Y1 = 0, Y2 = 0, Y3 = 0, Y4 = 0 };
				
				list[0].Coordinates = coordinates;
					
				buffer = new MapBufferY(Width, Height);
				buffer2 = new MapBufferY(Width, Height);
				
				list[0].CopyImageYTo(buffer.FileName, SelectedImage.Lightness);
				NStatus->Counter++;
				if (list[0].Status == OperationStatus.Error) { Status = OperationStatus.Error; return; }
		
				// Two buffers alternate: buffers[n] holds the previous image as reference and the
				// current image is copied into buffers[1 - n]. For example, at i = 1 the image 0
				// in buffer is the reference for image 1 in buffer2, and at i = 2 image 2
				// overwrites image 0 in buffer while image 1 is the reference.
				MapBufferY[] buffers = new MapBufferY[] { buffer, buffer2 };
				int n = 0;
					
				for (int i = 1; i < list.Count; i++)
				{
					list[i].CopyImageYTo(buffers[1 - n].FileName, SelectedImage.Lightness);
					NStatus->Counter++;
					if (list[i].Status == OperationStatus.Error) { Status = OperationStatus.Error; return; }
					
					// The same coordinates local is passed on every call, so each call starts from
					// the previous image's result.
					HDREngine.Align(buffers[n].Pointer, buffers[1 - n].Pointer, &coordinates, Environment.ProcessorCount);
						
					list[i].Coordinates = coordinates;
						
					n = 1 - n;
				}
						
				// The margins start at 0 and keep only the largest Left, Right, Top and Bottom
				// seen, so negative values never shrink the crop. Every image then gets these
				// shared margins while keeping its own X1 to Y4 corners.
				int left = 0;
				int right = 0;
				int top = 0;
				int bottom = 0;
				for (int i = 1; i < list.Count; i++)
				{
					Coordinates c = list[i].Coordinates;
					left = (c.Left > left) ? c.Left : left;
					right = (c.Right > right) ? c.Right : right;
					top = (c.Top > top) ? c.Top : top;
					bottom = (c.Bottom > bottom) ? c.Bottom : bottom;
				}
						
				for (int i = 0; i < list.Count; i++)
				{
					Coordinates c = list[i].Coordinates;
					list[i].Coordinates = new Coordinates() { Left = left, Right = right, Top = top, Bottom = bottom, X1 = c.X1, X2 = c.X2, X3 = c.X3, X4 = c.X4, Y1 = c.Y1, Y2 = c.Y2, Y3 = c.Y3, Y4 = c.Y4 };
				}
					
				ThreadsAction(lp => { if (lp.SelectedImage == SelectedImage.Lightness) { lp.Loader.RotateImage(); Interlocked.Increment(ref NStatus->Counter); } } );
				
				
				}
			catch { Status = OperationStatus.Error; }
			finally
			{
				if (buffer != null) buffer.Dispose();
				if (buffer2 != null) buffer2.Dispose();
			}
			
		}
		
		/// <summary>
		/// Works over all pairs, Color pairs included, in list order. Each image is deghosted
		/// against the already processed previous image, then written back, and its buffer becomes
		/// the reference for the next pair.
		/// </summary>
		public void Deghosting(bool negation)
		{
			if (Status == OperationStatus.Error) return;
			
			if (_Loaders.Count < 2) return;
			
			MapBuffer buffer = null;
			MapBuffer buffer2 = null;
			
			try
			{
				
			buffer = new MapBuffer(Width, Height);
			buffer2 = new MapBuffer(Width, Height);
			
			_Loaders[0].CopyImageTo(buffer.FileName);
			if (_Loaders[0].Loader.Status == OperationStatus.Error) { Status = OperationStatus.Error; return; }
			
			MapBuffer[] buffers = new MapBuffer[] { buffer, buffer2 };
			int n = 0;
			for (int i = 1; i < _Loaders.Count; i++)
			{
				_Loaders[i].CopyImageTo(buffers[1 - n].FileName);
				if (_Loaders[i].Loader.Status == OperationStatus.Error) { Status = OperationStatus.Error; return; }
				
				HDREngine.Deghosting(buffers[n].Pointer, buffers[1 - n].Pointer, negation, Environment.ProcessorCount);
				
				_Loaders[i].CopyImageFrom(buffers[1 - n].FileName);
				if (_Loaders[i].Loader.Status == OperationStatus.Error) { Status = OperationStatus.Error; return; }
				
				n = 1 - n;
			}
			
			}
			catch { Status = OperationStatus.Error; }
			finally
			{
				if (buffer != null) buffer.Dispose();
				if (buffer2 != null) buffer2.Dispose();
			}
		}
		
		/// <summary>
		/// Compares every pair's size with the first pair's. With no loaders, reading _Loaders[0]
		/// throws ArgumentOutOfRangeException.
		/// </summary>
		public bool CheckSize()
		{
			int w = _Loaders[0].Loader.ImageData.Width;
			int h = _Loaders[0].Loader.ImageData.Height;
			foreach (LoaderPair lp in _Loaders)
			{
				if (lp.Loader.ImageData.Width != w || lp.Loader.ImageData.Height != h) return false;

			}
			return true;
		}

		#endregion
		
		#region IEnumerable
		
		public IEnumerator GetEnumerator()
		{
			return new Enumerator (this);
		}
		
		#endregion
		
		#region Enumerator
		
		/// <summary>
		/// Reads _Manager._Loaders on each access, so after LoadImages replaces the list,
		/// enumeration sees the new list.
		/// </summary>
		public class Enumerator : IEnumerator
		{
			public LoadersManager _Manager;
			private int position = -1;
			
			public Enumerator(LoadersManager manager)
			{
				_Manager = manager;
			}
			
			public bool MoveNext()
			{
				position++;
				return position < _Manager.Count;
			}
			
			public void Reset()
			{
				position = -1;
			}
			
			public object Current
			{
				get
				{
					try
					{
						return _Manager._Loaders[position];
					}
					catch (ArgumentOutOfRangeException)
					{
						throw new InvalidOperationException();
					}
				}
			}
		}
		#endregion
		
		#region IDisposable
		
		private bool _Disposed = false;
		
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		
		private void Dispose(bool disposing)
		{
			if(!_Disposed)
			{
				if(disposing)
				{
					// Only Lightness pairs are disposed, so a Loader shared with a Color pair is
					// disposed once; a second Dispose call does nothing because _Disposed is
					// already set.
					foreach (LoaderPair pair in _Loaders) if (pair.SelectedImage == SelectedImage.Lightness) pair.Loader.Dispose();
				}
			}
			
			_Disposed = true;
		}
		
		#endregion
	}
}
