/*
 * Draws a Render3D scene into a Windows Forms control through a Direct3D 11 device and swap chain.
 * The device, swap chain, back buffer and render target view are each created lazily on first
 * read. Each is released by assigning null, which disposes it and cascades: clearing Device also
 * drops shaders, buffers, depth buffer, swap chain and render view, and clearing SwapChain clears
 * Device. Changing size, window handle or antialiasing resets these objects, so the next Paint
 * rebuilds them with the new settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using QuavaFen;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Color = SharpDX.Color;
using Device = SharpDX.Direct3D11.Device;
using DeviceCreationFlags = SharpDX.Direct3D11.DeviceCreationFlags;
using DriverType = SharpDX.Direct3D.DriverType;
using Format = SharpDX.DXGI.Format;
using Rational = SharpDX.DXGI.Rational;
using Vector2 = QuavaFen.Vector2;
using Vector3 = QuavaFen.Vector3;
using Viewport = SharpDX.Viewport;

namespace DrateVik3D
   {
   [TypeConverter(typeof(CustomExpandableObjectConverter))]
   public class View3D : Render3D
      {
      public enum AntialiasLevel { None, Low, Medium, High }

      public override Vector2l Dim
         {
         get => new Vector2l(ModeDescription.Width, ModeDescription.Height);
         set
            {
            // An unchanged size returns early. Before a device exists, the new size is only
            // stored, and CreateWithSwapChain applies it later through SwapChainDesc and Resize.
            if (ModeDescription.Width == (int) value.x && ModeDescription.Height == (int) value.y)
               return;
            ModeDescription.Width = (int) value.x;
            ModeDescription.Height = (int) value.y;
            if (_Device != null)
               Resize();
            }
         }

      private IntPtr _OutputHandle;
      [Browsable(false)] private IntPtr OutputHandle
         {
         get => _OutputHandle;
         set
            {
            if (_OutputHandle == value)
               return;
            _OutputHandle = value;
            // The swap chain is bound to one window, so a new handle drops the device and swap
            // chain for recreation on the next access.
            Device = null;
            }
         }

      readonly System.Windows.Forms.Control Control;

      Color _BackColor = Color.DarkBlue;

      [Editor(typeof(AlphaColorEditor), typeof(System.Drawing.Design.UITypeEditor))]
      [TypeConverter(typeof(AlphaColorConverter))]
      [Order(1)]
      [DisplayName("Background Color")]
      public System.Drawing.Color BackColor
         {
         // Alpha is forced to 255 both on read and on write, so the background is always opaque.
         get => AlphaColorConverter.FromArgb(255, _BackColor.R, _BackColor.G, _BackColor.B);
         set
            {
            _BackColor = new Color(value.R, value.G, value.B, (byte) 255);
            OnPropertyChanged(nameof(BackColor));
            }
         }

      AntialiasLevel _Antialiasing;
      [Browsable(false)]
      public AntialiasLevel Antialiasing
         {
         get => _Antialiasing;
         set
            {
            if (_Antialiasing == value)
               return;
            _Antialiasing = value;

            // Supported sample counts are probed once, on a temporary hardware device, for counts
            // 2 to 32. Each entry stores the highest quality index (levels minus 1), and counts
            // that report no quality levels give -1 and are skipped.
            if (SampleLevels == null)
               {
               using var device = new Device(DriverType.Hardware, DeviceCreationFlags.None);

               SampleLevels = new Dictionary<int, int>();
               for (int sampleCount = 2; sampleCount <= 32; sampleCount++)
                  {
                  int levels = device.CheckMultisampleQualityLevels(ModeDescription.Format, sampleCount) - 1;
                  if (levels >= 0)
                     SampleLevels.Add(sampleCount, levels);
                  }
               }

            // This default of 1 sample at quality 0 means no multisampling; it is used for None or
            // when no count is supported.
            KeyValuePair<int, int> pair = new KeyValuePair<int, int>(1, 0);
            if (SampleLevels.Count > 0)
               switch (Antialiasing)
                  {
                  case AntialiasLevel.None:
                     break;
                  case AntialiasLevel.Low:
                     pair = SampleLevels.First();
                     break;
                  case AntialiasLevel.Medium:
                     // Entries were added in ascending sample count, so with supported counts 2, 4
                     // and 8, Count / 2 = 1 selects 4.
                     pair = SampleLevels.ElementAt(SampleLevels.Count / 2);
                     break;
                  case AntialiasLevel.High:
                     pair = SampleLevels.Last();
                     break;
                  }
            SampleDescription = new SampleDescription(pair.Key, pair.Value);
            // The sample description is fixed when the swap chain is created, so the device is
            // dropped to rebuild it.
            Device = null;
            Control.Invalidate();
            }
         }

      protected Dictionary<int, int> SampleLevels;

      /// <summary>
      /// This description is rebuilt on every read, so recreation always uses the current mode and
      /// sample settings.
      /// </summary>
      private SwapChainDescription SwapChainDesc => new SwapChainDescription
         {
         BufferCount = 1,
         ModeDescription = ModeDescription,
         IsWindowed = true,
         OutputHandle = OutputHandle,
         SampleDescription = SampleDescription,
         SwapEffect = SwapEffect.Discard,
         Usage = Usage.RenderTargetOutput
         };

      Device _Device;
      protected override Device Device
         {
         get
            {
            if (_Device == null)
               CreateWithSwapChain();
            return _Device;
            }
         set
            {
            // Only null may be assigned; that is the reset operation, and the getter does the
            // creation.
            if (value != null)
               throw new ArgumentOutOfRangeException();
            if (_Device == value)
               return;
            if (_Device != null)
               _Device.Dispose();
            _Device = value;
            // Forces the pipeline to be bound again on the next Paint against the new device.
            PipelineSet = false;
            VertexShader = null;
            PixelShader = null;
            VertexBuffer = null;
            VertexConstantBuffer = null;
            PixelConstantBuffer = null;
            DepthBuffer = null;

            SwapChain = null;
            RenderView = null;
            }
         }

      SwapChain _SwapChain;
      protected SwapChain SwapChain
         {
         get
            {
            if (_SwapChain == null)
               CreateWithSwapChain();
            return _SwapChain;
            }
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            if (_SwapChain == value)
               return;
            if (_SwapChain != null)
               _SwapChain.Dispose();
            _SwapChain = value;
            Device = null;
            }
         }

      Texture2D _BackBuffer;
      Texture2D BackBuffer
         {
         get
            {
            if (_BackBuffer == null)
               _BackBuffer = SharpDX.Direct3D11.Resource.FromSwapChain<Texture2D>(SwapChain, 0);
            return _BackBuffer;
            }
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            if (_BackBuffer == value)
               return;
            if (_BackBuffer != null)
               _BackBuffer.Dispose();
            _BackBuffer = value;
            // The back buffer and render view each clear the other, so neither outlives the other.
            // The repeat call stops at the equality check.
            RenderView = null;
            }
         }

      RenderTargetView _RenderView;
      private RenderTargetView RenderView
         {
         get
            {
            if (_RenderView == null)
               _RenderView = new RenderTargetView(Device, BackBuffer);
            return _RenderView;
            }
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            if (_RenderView == value)
               return;
            if (_RenderView != null)
               _RenderView.Dispose();
            _RenderView = value;
            BackBuffer = null;
            }
         }


      public View3D(Vector2l dim, System.Windows.Forms.Control control)
         {
         // Dim is set first, while no device exists, so it only stores the size.
         Dim = dim;
         OutputHandle = control.Handle;
         Control = control;

         AddLight(Render3D.Light.CreateDirectionalLight(this,
            new Vector3(1.0, -1.0, 1.0),
            AlphaColorConverter.FromArgb(255, 96, 96, 96)));
         AddLight(Render3D.Light.CreatePointLight(this,
            new Vector3(0, 0, -20),
            System.Drawing.Color.White,
            0.0, 0.05, 0.0));
         }


      private void CreateWithSwapChain()
         {
         // The out arguments fill the backing fields directly and skip the null-only setters.
         Device.CreateWithSwapChain(DriverType.Hardware,
            DeviceCreationFlags.None,
            SwapChainDesc,
            out _Device, out _SwapChain);

         using var factory = Factory;
         // IgnoreAll stops DXGI from acting on this window's messages, such as Alt+Enter
         // fullscreen switching.
         factory.MakeWindowAssociation(OutputHandle, WindowAssociationFlags.IgnoreAll);
         Resize();
         }



      public override void Invalidate()
         {
         Control?.Invalidate();
         }



      public Ray GetPickingRay(Vector2 ptScreen)
         {
         // This maps the pixel to normalized device coordinates in -1..1, with y flipped, and
         // divides by the projection scale to get a view-space direction at z = 1. For example,
         // with Dim 800x600 the point (400, 300) gives vx = vy = 0, the view axis.
         var vx = (2.0 * ptScreen.x / Dim.x - 1.0) / ProjectionMatrix.M11;
         var vy = (-2.0 * ptScreen.y / Dim.y + 1.0) / ProjectionMatrix.M22;

         var inverseView = Matrix.Invert(ViewMatrix);
         var direction = SharpDX.Vector3.TransformNormal(new SharpDX.Vector3((float) vx, (float) vy, 1), inverseView);
         direction.Normalize();
         return new Ray(D3D.FMV3toV3(Eye), direction);
         }

      /// <summary>
      /// The caller must dispose the returned factory, as CreateWithSwapChain does with using.
      /// </summary>
      private Factory Factory => SwapChain.GetParent<Factory>();

      protected ModeDescription ModeDescription = new ModeDescription(0, 0, new Rational(60, 1), Format.R8G8B8A8_UNorm);



      private void Resize()
         {
         // All back buffer references must be released before ResizeBuffers. Clearing BackBuffer
         // also clears RenderView.
         BackBuffer = null;
         DepthBuffer = null;
         // Format.Unknown keeps the existing buffer format.
         SwapChain.ResizeBuffers(SwapChainDesc.BufferCount, (int) Dim.x, (int) Dim.y, Format.Unknown,
            SwapChainFlags.None);

         Context.Rasterizer.SetViewport(new Viewport(0, 0, (int) Dim.x, (int) Dim.y));
         // Reading RenderView here recreates it from the resized back buffer.
         Context.OutputMerger.SetTargets(DepthView, RenderView);
         }



      public void Paint()
         {
         UpdateConstantBuffers();
         SetPipeline();

         // Depth is cleared to 1, the far plane, so any drawn fragment passes the depth test.
         Context.ClearDepthStencilView(DepthView, DepthStencilClearFlags.Depth, 1, 0);
         Context.ClearRenderTargetView(RenderView, _BackColor);
         Context.Draw(NumVertices, 0);
         // A sync interval of 0 presents immediately without waiting for vertical blank.
         SwapChain.Present(0, PresentFlags.None);
         }
      }
   }
