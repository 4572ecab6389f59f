/*
 * Renders vertex data into a depth-only target sized by Dim. The hardware device is created on
 * first read of Device, and Dim changes trigger Resize only once a device exists. The constructor
 * and Initialize therefore call Resize themselves. Paint then updates constants, binds the
 * pipeline, clears depth and draws.
 */
using System;
using System.Linq;
using SharpDX;
using SharpDX.DXGI;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using QuavaFen;
using Device = SharpDX.Direct3D11.Device;

namespace DrateVik3D
{
    /// <summary>Renders depth into a depth buffer.</summary>
    public class DepthRender : Render3D
    {
        Vector2l _Dim;
        Device _Device;

        /// <summary>Dimensions.</summary>
        public override Vector2l Dim
        {
            get => _Dim; 
            set
            {
                // An unchanged size returns early, so no resize happens.
                if (_Dim == value) return;
                _Dim = value;
                if (_Device != null) Resize();
            }
        }

        /// <summary>Device.</summary>
        protected override Device Device
        {
            get
            {
                if (_Device == null) _Device = new Device(DriverType.Hardware);
                return _Device;
            }
            set
            {
                // Only null is accepted. Assigning null disposes the current device and drops
                // every resource tied to it.
                if (value != null) throw new ArgumentOutOfRangeException();
                if (_Device == value) return;
                if(_Device != null) _Device.Dispose(); _Device = value;
                VertexShader = null;
                PixelShader = null;
                VertexBuffer = null;
                VertexConstantBuffer = null;
                PixelConstantBuffer = null;
                DepthBuffer = null;
            }
        }

        /// <summary>Create a 3D render target.</summary>
        public DepthRender(Vector2l dim)
        {
            Dim = dim;
            Resize();
        }

        /// <summary>Set dimensions from a size and resize.</summary>
        public void Initialize(System.Drawing.Size dim)
        {
            Dim = (Vector2l)Helpers.Vector2(dim);
            Resize();
        }

        void Resize()
        {
            // The old depth buffer is released before the viewport and targets are set for the new
            // Dim.
            DepthBuffer = null;
            Context.Rasterizer.SetViewport(new Viewport(0, 0, (int)Dim.x, (int)Dim.y, 0, 1));
            // Only a depth view is bound, with no colour target.
            Context.OutputMerger.SetTargets(DepthView);          
        }

        /// <summary>Paint to depth buffer.</summary>
        public void Paint()
        {
            UpdateConstantBuffers();
            SetPipeline();
            // Depth is cleared to 1.0, the far limit of the viewport's 0–1 depth range.
            Context.ClearDepthStencilView(DepthView, DepthStencilClearFlags.Depth, 1.0f, 0);
            Context.Draw(NumVertices, 0);
        }
    }
}
