/*
 * Wraps a native HDR engine image for an interactive editor: the constructors build the engine's
 * image structure and a thumbnail, Update fits a view buffer to the visible region and applies the
 * current editing parameters, and UpdateBitmap copies the result into GDI+ bitmaps. Every engine
 * call gets pointers to this object's fields or to pinned parameter arrays, so the engine can
 * replace the native handles in place. The view buffer, the thumbnail buffer and the image
 * structure are native memory owned by this object and freed in Dispose. Mask edits go through the
 * same structure and both buffers, and an internal flag lets UpdateMask skip work when nothing has
 * been painted.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace WELLEVIK
{
    public unsafe partial class HDR : IDisposable
    {
        /// <summary>
        /// Native status block shared with the engine; the engine writes its address into this
        /// field, and its Abort member is reset when an image is created.
        /// </summary>
        protected StatusOperation* Status;

        /// <summary>
        /// Handle to the engine's full image; null until a constructor has run, and freed by
        /// Dispose.
        /// </summary>
        protected StructHDR* _StructHDR;
        /// <summary>
        /// Native buffer behind ThumbnailBitmap; it receives every parameter update that the view
        /// buffer does, but with mask number 0.
        /// </summary>
        internal BufferHDR* ThumbnailBuffer;

        /// <summary>
        /// Native buffer for the currently visible region, sized by the last Update call and
        /// recreated only when that size changes.
        /// </summary>
        private BufferHDR* _BufferHDR;
        /// <summary>
        /// Start at -1 so the first Update with a real, non-negative size or position never matches
        /// them and always treats the view as new.
        /// </summary>
        private Size _Size = new Size(-1, -1);
        private Point _Position = new Point(-1, -1);
        private float _Scale;
        protected int _Resize = 1;

        /// <summary>
        /// Builds the engine image from an existing native buffer, using one worker per logical
        /// processor, and then the thumbnail.
        /// </summary>
        public HDR(BufferHDR* buffer, int width, int height)
        {
            // Status is a field of a managed object, so it has to be pinned for its address to be
            // handed to native code; the pin lasts only for this call.
            fixed (StatusOperation** statusPtr = &Status)
                HDREngine.GetStatusPointer(statusPtr);
            (*Status).Abort = 0;
            // The engine writes the new image handle straight into _StructHDR through this pinned
            // pointer.
            fixed (StructHDR** structPtr = &_StructHDR)
                HDREngine.CreateHDR(buffer, width, height, structPtr, Environment.ProcessorCount);
            CreateThumbnail();
        }

        /// <summary>
        /// Same sequence as the other constructor, but the engine builds the image through its
        /// file-based creation call from the given pointer.
        /// </summary>
        public HDR(IntPtr buffer, int width, int height)
        {
            fixed (StatusOperation** statusPtr = &Status)
                HDREngine.GetStatusPointer(statusPtr);
            (*Status).Abort = 0;
            fixed (StructHDR** structPtr = &_StructHDR)
                HDREngine.CreateHDRFromFile(buffer, width, height, structPtr, Environment.ProcessorCount);
            CreateThumbnail();
        }

        public Bitmap ThumbnailBitmap { get; private set; }

        /// <summary>
        /// Reports the full image size from the native structure, or 0 by 0 when no structure
        /// exists.
        /// </summary>
        public Size Size
        {
            get
            {
                if (_StructHDR != null)
                    return new Size(_StructHDR->Width, _StructHDR->Height);

                return new Size(0, 0);
            }
        }

        /// <summary>
        /// Reallocates the view buffer only when the requested size differs from the last one; the
        /// old pixels are discarded, not copied.
        /// </summary>
        private void UpdateBuffer(Size size)
        {
            if (_Size == size)
                return;

            _Size = size;

            // The old buffer is deleted before the new one is made, and both calls write the
            // handle through the pinned field, so _BufferHDR always holds the current allocation.
            fixed (BufferHDR** bufferPtr = &_BufferHDR)
            {
                HDREngine.DeleteBufferHDR(bufferPtr);
                HDREngine.NewBufferHDR(bufferPtr, size.Width, size.Height);
            }
        }

        /// <summary>
        /// Reads a pixel of the view buffer in view coordinates without passing any white balance
        /// or hue settings, unlike GetColor.
        /// </summary>
        public ColorRGB GetWhiteColor(int x, int y)
        {
            fixed (BufferHDR** bufferPtr = &_BufferHDR)
            {
                float r, g, b;
                HDREngine.GetWhiteColor(bufferPtr, x, y, &r, &g, &b);

                return new ColorRGB(r, g, b);
            }
        }

        /// <summary>
        /// Reads a pixel of the view buffer with the current white balance and hue settings for
        /// both the main image and the lights passed in, so the result follows the current colour
        /// adjustments.
        /// </summary>
        public ColorRGB GetColor(int x, int y)
        {
            fixed (BufferHDR** bufferPtr = &_BufferHDR)
            {
                float r, g, b;
                HDREngine.GetColor(bufferPtr, x, y,
                    Parameters.Current.WhiteBalanceR, Parameters.Current.WhiteBalanceG, Parameters.Current.WhiteBalanceB,
                    Parameters.Current.LightsWhiteBalanceR, Parameters.Current.LightsWhiteBalanceG, Parameters.Current.LightsWhiteBalanceB,
                    Parameters.Current.ColorHue, Parameters.Current.ColorLightsHue, &r, &g, &b);

                return new ColorRGB(r, g, b);
            }
        }

        /// <summary>
        /// Samples the full image, not the view buffer, with the complete current image parameters,
        /// including every lookup table.
        /// </summary>
        public ColorRGB GetMaskColor(int x, int y)
        {
            // The static tables are pinned only inside these fixed blocks, so the pointers stored
            // below are valid only until the block ends and the engine call has to be made inside
            // it.
            fixed (StructHDR** structPtr = &_StructHDR)
            fixed (float* btptr = Parameters.SBrightnessTable, mtptr = Parameters.SMicrodetailsTable, mctptr = Parameters.SMicrocontrastTable,
                stptr = Parameters.SSaturationTable, htptr = Parameters.SHueTable) 
            fixed (float* lbtptr = Parameters.SLightsBrightnessTable, lmtptr = Parameters.SLightsMicrodetailsTable, lstptr = Parameters.SLightsSaturationTable,
                lhtptr = Parameters.SLightsHueTable)
            fixed (int* ctptr = Parameters.SCurveTable, ctrptr = Parameters.SCurveTableR, ctgptr = Parameters.SCurveTableG, ctbptr = Parameters.SCurveTableB)
            {
                // Table pointers are attached here rather than kept in the stored parameters
                // because they stay valid only while pinned; the same thirteen assignments appear
                // in Update, SetMask and FillMask.
                var imageParameters = Parameters.Current.ImageParameters; 
                imageParameters.BrightnessTable = btptr;
                imageParameters.MicrodetailsTable = mtptr;
                imageParameters.MicrocontrastTable = mctptr;
                imageParameters.SaturationTable = stptr;
                imageParameters.HueTable = htptr;
                imageParameters.LightsBrightnessTable = lbtptr;
                imageParameters.LightsMicrodetailsTable = lmtptr;
                imageParameters.LightsSaturationTable = lstptr;
                imageParameters.LightsHueTable = lhtptr;
                imageParameters.CurveTable = ctptr;
                imageParameters.CurveTableR = ctrptr;
                imageParameters.CurveTableG = ctgptr;
                imageParameters.CurveTableB = ctbptr;

                float r, g, b;
                HDREngine.GetMaskColor(structPtr, x, y, imageParameters, &r, &g, &b);

                return new ColorRGB(r, g, b);
            }
        }

        /// <summary>
        /// Scale factor kept in the native image structure; this getter reads it through _StructHDR
        /// without a null check.
        /// </summary>
        public float ScaleCorrection
        {
            get { return _StructHDR->Scale; }
        }

        /// <summary>
        /// Moves and scales the view, refreshes both buffers with the current parameters and
        /// returns through the ref arguments the position and size the engine settled on.
        /// </summary>
        public void Update(Point position, Size size, float scale, ref int rpx, ref int rpy, ref int rsx, ref int rsy)
        {
            // The image is recomputed unless size, position and scale all equal the previous call;
            // the scale flag is set only when the scale changed, e.g. moving at a fixed scale
            // gives true and false, while zooming from 1.0 to 0.5 gives true and true.
            bool updateImage = true;
            bool updateScale = _Scale != scale;

            // This test must come before UpdateBuffer, which overwrites _Size; in the other order
            // the size would always look unchanged.
            if (_Size == size && _Position == position && _Scale == scale)
            {
                updateImage = false;
                updateScale = false;
            }

            _Position = position;
            _Scale  = scale;
            // A new size reallocates the view buffer, and that case always reaches the engine with
            // updateImage set because the size comparison above failed.
            UpdateBuffer(size);

            fixed (StructHDR** structPtr = &_StructHDR)
            fixed (BufferHDR** bufferPtr = &_BufferHDR, thumbnailPtr = &ThumbnailBuffer)
            fixed (float* btptr = Parameters.SBrightnessTable, mtptr = Parameters.SMicrodetailsTable, mctptr = Parameters.SMicrocontrastTable,
                stptr = Parameters.SSaturationTable, htptr = Parameters.SHueTable)
            fixed (float* lbtptr = Parameters.SLightsBrightnessTable, lmtptr = Parameters.SLightsMicrodetailsTable, lstptr = Parameters.SLightsSaturationTable,
                lhtptr = Parameters.SLightsHueTable)
            fixed (int* ctptr = Parameters.SCurveTable, ctrptr = Parameters.SCurveTableR, ctgptr = Parameters.SCurveTableG, ctbptr = Parameters.SCurveTableB)
            {
                int resultPositionX, resultPositionY, resultSizeX, resultSizeY;
                // The engine receives the requested view and writes its own position and size for
                // the view into the four locals.
                HDREngine.UpdatePosition(structPtr, position.X, position.Y, size.Width, size.Height, scale,
                    bufferPtr, &resultPositionX, &resultPositionY, &resultSizeX, &resultSizeY, updateImage, updateScale, 
                    Environment.ProcessorCount);

                var imageParameters = Parameters.Current.ImageParameters;
                imageParameters.BrightnessTable = btptr;
                imageParameters.MicrodetailsTable = mtptr;
                imageParameters.MicrocontrastTable = mctptr;
                imageParameters.SaturationTable = stptr;
                imageParameters.HueTable = htptr;
                imageParameters.LightsBrightnessTable = lbtptr;
                imageParameters.LightsMicrodetailsTable = lmtptr;
                imageParameters.LightsSaturationTable = lstptr;
                imageParameters.LightsHueTable = lhtptr;
                imageParameters.CurveTable = ctptr;
                imageParameters.CurveTableR = ctrptr;
                imageParameters.CurveTableG = ctgptr;
                imageParameters.CurveTableB = ctbptr;

                // Parameters for the nine mask layers, numbered 1 to 9, are collected in order and
                // passed to the engine as nine separate arguments.
                var maskImageParameters1 = Parameters.MaskImageParameters(1);
                var maskImageParameters2 = Parameters.MaskImageParameters(2);
                var maskImageParameters3 = Parameters.MaskImageParameters(3);
                var maskImageParameters4 = Parameters.MaskImageParameters(4);
                var maskImageParameters5 = Parameters.MaskImageParameters(5);
                var maskImageParameters6 = Parameters.MaskImageParameters(6);
                var maskImageParameters7 = Parameters.MaskImageParameters(7);
                var maskImageParameters8 = Parameters.MaskImageParameters(8);
                var maskImageParameters9 = Parameters.MaskImageParameters(9);
                
                // The view buffer is told how many masks are in use through the source's mask
                // number.
                HDREngine.UpdateParameters(bufferPtr, imageParameters, maskImageParameters1, maskImageParameters2, maskImageParameters3, maskImageParameters4, maskImageParameters5, 
                    maskImageParameters6, maskImageParameters7, maskImageParameters8, maskImageParameters9, Parameters.Source.MaskNumber, 
                    Environment.ProcessorCount);

                // The thumbnail gets the same parameters but a mask number of 0 instead of the
                // source's.
                HDREngine.UpdateParameters(thumbnailPtr, imageParameters, maskImageParameters1, maskImageParameters2, maskImageParameters3, maskImageParameters4, maskImageParameters5,
                   maskImageParameters6, maskImageParameters7, maskImageParameters8, maskImageParameters9, 0, Environment.ProcessorCount);

                // The ref outputs are written only after both parameter updates have run.
                rpx = resultPositionX;
                rpy = resultPositionY;
                rsx = resultSizeX;
                rsy = resultSizeY;
            }
        }

        /// <summary>
        /// Copies the view buffer into the given bitmap, either as the image or as the mask of one
        /// layer, and also refreshes ThumbnailBitmap from the thumbnail buffer.
        /// </summary>
        public void UpdateBitmap(Bitmap bitmap, int layer, bool visibleMask)
        {
            GraphicsUnit unit = GraphicsUnit.Pixel;

            fixed (BufferHDR** bufferPtr = &_BufferHDR, thumbnailPtr = &ThumbnailBuffer)
            {
                // Locking in 24-bit RGB gives the engine a raw pointer; rows are addressed by
                // Stride, which can be wider than three bytes per pixel.
                var bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                if (visibleMask)
                    HDREngine.UpdateBitmapMask(bufferPtr, (byte*)(bitmapData.Scan0.ToPointer()), bitmapData.Stride, layer, Environment.ProcessorCount);
                else
                    HDREngine.UpdateBitmap(bufferPtr, (byte*)(bitmapData.Scan0.ToPointer()), bitmapData.Stride, Environment.ProcessorCount);

                // The bitmap is unlocked right after writing, before the thumbnail is handled.
                bitmap.UnlockBits(bitmapData);

                // The thumbnail is always redrawn without its mask, whatever visibleMask is.
                bitmapData = ThumbnailBitmap.LockBits(Rectangle.Round(ThumbnailBitmap.GetBounds(ref unit)), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                HDREngine.UpdateBitmap(thumbnailPtr, (byte*)(bitmapData.Scan0.ToPointer()), bitmapData.Stride, Environment.ProcessorCount);
                ThumbnailBitmap.UnlockBits(bitmapData);
            }
        }

        /// <summary>
        /// Set by SetMask and FillMask and cleared by UpdateMask, so several painting calls lead to
        /// a single mask update; the copy, clear and invert calls leave it untouched.
        /// </summary>
        private bool updateMask;
        /// <summary>
        /// Does nothing unless a SetMask or FillMask call has happened since the last run;
        /// otherwise it asks the engine to update the given layer for the image and both buffers.
        /// </summary>
        public void UpdateMask(int layer)
        {
            if (!updateMask)
                return; 

            fixed (StructHDR** structPtr = &_StructHDR)
                HDREngine.UpdateMask(structPtr, _BufferHDR, ThumbnailBuffer, layer);
            updateMask = false;
        }

        /// <summary>
        /// Copies one mask layer onto another in the image, the view buffer and the thumbnail
        /// buffer together.
        /// </summary>
        public void CopyMask(int srcLayer, int dstLayer)
        {
            fixed (StructHDR** structPtr = &_StructHDR)
                HDREngine.CopyMask(structPtr, _BufferHDR, ThumbnailBuffer, srcLayer, dstLayer);
        }

        /// <summary>
        /// Clears one layer in the image and both buffers, without setting updateMask.
        /// </summary>
        public void ClearMask(int layer)
        {
            fixed (StructHDR** structPtr = &_StructHDR)
                HDREngine.ClearMask(structPtr, _BufferHDR, ThumbnailBuffer, layer);
        }

        /// <summary>
        /// Clears every mask layer in the image and both buffers in one engine call.
        /// </summary>
        public void ClearMasks()
        {
            fixed (StructHDR** structPtr = &_StructHDR)
                HDREngine.ClearMasks(structPtr, _BufferHDR, ThumbnailBuffer);
        }

        /// <summary>
        /// Paints into a mask layer using the full current parameters, all nine mask layers, two
        /// points, a colour and a radius; x1, y1, x2, y2, the colour, intelligent and avers are
        /// forwarded unchanged.
        /// </summary>
        public void SetMask(int x1, int y1, int x2, int y2, float R, float G, float B, int radius, int layer, bool intelligent, bool avers)
        {
            fixed (StructHDR** structPtr = &_StructHDR)
            fixed (float* btptr = Parameters.SBrightnessTable, mtptr = Parameters.SMicrodetailsTable, mctptr = Parameters.SMicrocontrastTable,
                stptr = Parameters.SSaturationTable, htptr = Parameters.SHueTable)
            fixed (float* lbtptr = Parameters.SLightsBrightnessTable, lmtptr = Parameters.SLightsMicrodetailsTable, lstptr = Parameters.SLightsSaturationTable,
                lhtptr = Parameters.SLightsHueTable)
            fixed (int* ctptr = Parameters.SCurveTable, ctrptr = Parameters.SCurveTableR, ctgptr = Parameters.SCurveTableG, ctbptr = Parameters.SCurveTableB)
            {
                var imageParameters = Parameters.Current.ImageParameters; 
                imageParameters.BrightnessTable = btptr;
                imageParameters.MicrodetailsTable = mtptr;
                imageParameters.MicrocontrastTable = mctptr;
                imageParameters.SaturationTable = stptr;
                imageParameters.HueTable = htptr;
                imageParameters.LightsBrightnessTable = lbtptr;
                imageParameters.LightsMicrodetailsTable = lmtptr;
                imageParameters.LightsSaturationTable = lstptr;
                imageParameters.LightsHueTable = lhtptr;
                imageParameters.CurveTable = ctptr;
                imageParameters.CurveTableR = ctrptr;
                imageParameters.CurveTableG = ctgptr;
                imageParameters.CurveTableB = ctbptr;

                var maskImageParameters1 = Parameters.MaskImageParameters(1);
                var maskImageParameters2 = Parameters.MaskImageParameters(2);
                var maskImageParameters3 = Parameters.MaskImageParameters(3);
                var maskImageParameters4 = Parameters.MaskImageParameters(4);
                var maskImageParameters5 = Parameters.MaskImageParameters(5);
                var maskImageParameters6 = Parameters.MaskImageParameters(6);
                var maskImageParameters7 = Parameters.MaskImageParameters(7);
                var maskImageParameters8 = Parameters.MaskImageParameters(8);
                var maskImageParameters9 = Parameters.MaskImageParameters(9);

                HDREngine.SetMask(structPtr, _BufferHDR, ThumbnailBuffer, x1, y1, x2, y2, imageParameters, maskImageParameters1, maskImageParameters2,
                    maskImageParameters3, maskImageParameters4, maskImageParameters5, maskImageParameters6, maskImageParameters7, maskImageParameters8,
                    maskImageParameters9, R, G, B, radius, layer, intelligent, avers);
            }
            // Marks the mask as changed so that the next UpdateMask call reaches the engine.
            updateMask = true;
        }

        /// <summary>
        /// Fills a whole mask layer with the same parameters as SetMask, minus points and radius,
        /// and likewise marks the mask for the next UpdateMask.
        /// </summary>
        public void FillMask(float R, float G, float B, int layer, bool intelligent, bool avers)
        {
            fixed (StructHDR** structPtr = &_StructHDR)
            fixed (float* btptr = Parameters.SBrightnessTable, mtptr = Parameters.SMicrodetailsTable, mctptr = Parameters.SMicrocontrastTable,
                stptr = Parameters.SSaturationTable, htptr = Parameters.SHueTable)
            fixed (float* lbtptr = Parameters.SLightsBrightnessTable, lmtptr = Parameters.SLightsMicrodetailsTable, lstptr = Parameters.SLightsSaturationTable,
                lhtptr = Parameters.SLightsHueTable)
            fixed (int* ctptr = Parameters.SCurveTable, ctrptr = Parameters.SCurveTableR, ctgptr = Parameters.SCurveTableG, ctbptr = Parameters.SCurveTableB)
            {
                var imageParameters = Parameters.Current.ImageParameters; 
                imageParameters.BrightnessTable = btptr;
                imageParameters.MicrodetailsTable = mtptr;
                imageParameters.MicrocontrastTable = mctptr;
                imageParameters.SaturationTable = stptr;
                imageParameters.HueTable = htptr;
                imageParameters.LightsBrightnessTable = lbtptr;
                imageParameters.LightsMicrodetailsTable = lmtptr;
                imageParameters.LightsSaturationTable = lstptr;
                imageParameters.LightsHueTable = lhtptr;
                imageParameters.CurveTable = ctptr;
                imageParameters.CurveTableR = ctrptr;
                imageParameters.CurveTableG = ctgptr;
                imageParameters.CurveTableB = ctbptr;

                var maskImageParameters1 = Parameters.MaskImageParameters(1);
                var maskImageParameters2 = Parameters.MaskImageParameters(2);
                var maskImageParameters3 = Parameters.MaskImageParameters(3);
                var maskImageParameters4 = Parameters.MaskImageParameters(4);
                var maskImageParameters5 = Parameters.MaskImageParameters(5);
                var maskImageParameters6 = Parameters.MaskImageParameters(6);
                var maskImageParameters7 = Parameters.MaskImageParameters(7);
                var maskImageParameters8 = Parameters.MaskImageParameters(8);
                var maskImageParameters9 = Parameters.MaskImageParameters(9);

                HDREngine.FillMask(structPtr, _BufferHDR, ThumbnailBuffer, imageParameters, maskImageParameters1, maskImageParameters2, maskImageParameters3,
                    maskImageParameters4, maskImageParameters5, maskImageParameters6, maskImageParameters7, maskImageParameters8, maskImageParameters9,
                    R, G, B, layer, intelligent, avers);
            }
            updateMask = true;
        }

        /// <summary>
        /// Inverts one layer in the image and both buffers; like the clear calls, it does not set
        /// updateMask.
        /// </summary>
        public void InvertMask(int layer)
        {
            fixed (StructHDR** structPtr = &_StructHDR)
                HDREngine.InvertMask(structPtr, _BufferHDR, ThumbnailBuffer, layer);
        }

        static float[] _Table = new float[360];
        /// <summary>
        /// Renders the thumbnail with the given preset instead of the current settings into a new
        /// bitmap of the thumbnail's size. It leaves the thumbnail buffer holding the preset's
        /// parameters until the next Update applies the current ones again.
        /// </summary>
        public Bitmap GetPresetBitmap(Parameters parameters)
        {
            Bitmap bitmap = new Bitmap(ThumbnailBitmap.Width, ThumbnailBitmap.Height);

            // Lookup tables are built fresh for the preset from its own curve points, nine tables
            // of 360 entries each, rather than read from the static current tables; the four curve
            // tables are still the static ones.
            float[] btptr = new float[360], lbptr = new float[360], mtptr = new float[360], mctptr = new float[360],
                lmtptr = new float[360], stptr = new float[360], lstptr = new float[360], htptr = new float[360], 
                lhtptr = new float[360];
            ResamplingService.Resample(parameters.BrightnessPoints, btptr);
            ResamplingService.Resample(parameters.LightsBrightnessPoints, lbptr);
            ResamplingService.Resample(parameters.MicrodetailsPoints, mtptr);
            ResamplingService.Resample(parameters.MicrocontrastPoints, mctptr);
            ResamplingService.Resample(parameters.LightsMicrodetailsPoints, lmtptr);
            ResamplingService.Resample(parameters.SaturationPoints, stptr);
            ResamplingService.Resample(parameters.LightsSaturationPoints, lstptr);
            ResamplingService.Resample(parameters.HuePoints, htptr);
            ResamplingService.Resample(parameters.LightsHuePoints, lhtptr);
            // The local arrays are pinned only inside this block, so the engine call and the
            // bitmap copy both have to happen within it.
            fixed (BufferHDR** thumbnailPtr = &ThumbnailBuffer)
            fixed (float* btptrptr = btptr, mtptrptr = mtptr, mctptrptr = mctptr,
                stptrptr = stptr, htptrptr = htptr)
            fixed (float* lbtptrptr = lbptr, lmtptrptr = lmtptr, lstptrptr = lstptr,
                lhtptrptr = lhtptr)
            fixed (int* ctptr = Parameters.SCurveTable, ctrptr = Parameters.SCurveTableR, ctgptr = Parameters.SCurveTableG, ctbptr = Parameters.SCurveTableB)
            {
                var imageParameters = parameters.ImageParameters;
                imageParameters.BrightnessTable = btptrptr;
                imageParameters.MicrodetailsTable = mtptrptr;
                imageParameters.MicrocontrastTable = mctptrptr;
                imageParameters.SaturationTable = stptrptr;
                imageParameters.HueTable = htptrptr;
                imageParameters.LightsBrightnessTable = lbtptrptr;
                imageParameters.LightsMicrodetailsTable = lmtptrptr;
                imageParameters.LightsSaturationTable = lstptrptr;
                imageParameters.LightsHueTable = lhtptrptr;
                imageParameters.CurveTable = ctptr;
                imageParameters.CurveTableR = ctrptr;
                imageParameters.CurveTableG = ctgptr;
                imageParameters.CurveTableB = ctbptr;

                // A single parameter set with mask number 0 stands in for all nine masks, and the
                // mask count passed is 0, so the preview has no mask layers.
                var mask = new ImageParameters() { MaskNumber = 0 };
                HDREngine.UpdateParameters(thumbnailPtr, imageParameters, mask, mask, mask, mask, mask, mask, mask, mask, mask, 0, Environment.ProcessorCount);

                GraphicsUnit unit = GraphicsUnit.Pixel;
                // Locked in the same 24-bit RGB layout as UpdateBitmap and unlocked at once after
                // the engine has written the pixels.
                var bitmapData = bitmap.LockBits(Rectangle.Round(bitmap.GetBounds(ref unit)), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);            
                HDREngine.UpdateBitmap(thumbnailPtr, (byte*)(bitmapData.Scan0.ToPointer()), bitmapData.Stride, Environment.ProcessorCount);
                bitmap.UnlockBits(bitmapData);
            }

            return bitmap;
        }

        /// <summary>
        /// Frees everything once; GC.SuppressFinalize is called after Dispose(true).
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool _Disposed;
        /// <summary>
        /// The _Disposed guard makes repeated calls harmless. The managed thumbnail bitmap is
        /// released only when disposing is true, while the native thumbnail buffer, view buffer and
        /// image structure are released in either case, in that order.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_Disposed)
            {
                if (disposing)
                {
                    if (ThumbnailBitmap != null) ThumbnailBitmap.Dispose();
                }

                // Each delete receives the field's address, so the engine can update the handle
                // stored in it.
                fixed (BufferHDR** thumbnailPtr = &ThumbnailBuffer)
                    HDREngine.DeleteBufferHDR(thumbnailPtr);
                fixed (BufferHDR** bufferPtr = &_BufferHDR)
                    HDREngine.DeleteBufferHDR(bufferPtr);
                fixed (StructHDR** structPtr = &_StructHDR)
                    HDREngine.DeleteHDR(structPtr);

                _Disposed = true;
            }
        }
    }
}
