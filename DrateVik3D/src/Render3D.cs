/*
 * Turns a camera, up to four lights and a vertex list into Direct3D 11 state for derived
 * renderers. Each GPU resource is built on the first read of its property from Device and released
 * by assigning null, which disposes it so the next read rebuilds it. A derived class calls
 * SetPipeline to bind the shader stages once and the vertex buffer each time, then
 * UpdateConstantBuffers to upload the camera and lights before drawing. Changing properties, the
 * vertex list or the lights ends in Invalidate, which derived classes override. Shader bytecode is
 * compiled once and kept in statics.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using QuavaFen;
using SharpDX;
using SharpDX.Direct3D;
using SharpDX.Direct3D11;
using SharpDX.DXGI;
using Buffer = SharpDX.Direct3D11.Buffer;
using Device = SharpDX.Direct3D11.Device;
using Vector3 = QuavaFen.Vector3;

namespace DrateVik3D
   {
   /// <summary>
   /// Base of View3D and DepthRender: the camera (left-handed view and projection), the lights, the vertex list
   /// and the Direct3D 11 resources, each created lazily from Device and disposed by setting it to null.
   /// </summary>
   public abstract class Render3D : INotifyPropertyChanged
      {
      public event PropertyChangedEventHandler PropertyChanged;

      /// <summary>
      /// Raises the event first, then calls Invalidate, so a changed property also triggers a
      /// redraw.
      /// </summary>
      protected void OnPropertyChanged(string name)
         {
         PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
         Invalidate();
         }

      [Browsable(false)] public abstract Vector2l Dim { get; set; }

      protected abstract Device Device { get; set; }

      protected DeviceContext Context => Device.ImmediateContext;

      /// <summary>
      /// A single sample, no multisampling; DepthBuffer copies this when first built, so a later
      /// change only applies after DepthBuffer is set to null.
      /// </summary>
      protected SampleDescription SampleDescription = new SampleDescription(1, 0);

      public virtual void Invalidate()
         {
         }

      #region camera

      /// <summary>
      /// By default the camera sits 20 units down negative z, looks at the origin with +y up; with
      /// the left-handed matrices +z points into the screen.
      /// </summary>
      [Browsable(false)] public Vector3 Eye { get; set; } = new Vector3(0, 0, -20);
      [Browsable(false)] public Vector3 Target { get; set; } = new Vector3(0, 0, 0);
      [Browsable(false)] public Vector3 Up { get; set; } = new Vector3(0, 1, 0);

      [Browsable(false)]
      public Matrix ViewMatrix => Matrix.LookAtLH(D3D.FMV3toV3(Eye), D3D.FMV3toV3(Target), D3D.FMV3toV3(Up));

      /// <summary>
      /// 45 degree vertical field of view, near plane 0.1 and far plane 1000. Each side of Dim is
      /// clamped to at least 1, so a zero-sized view gives no division by zero; 800 by 600 gives an
      /// aspect of 1.333.
      /// </summary>
      [Browsable(false)]
      public Matrix ProjectionMatrix => Matrix.PerspectiveFovLH((float) Math.PI / 4,
         Math.Max(1, Dim.x) / (float) Math.Max(1, Dim.y), 0.1f, 1000f);

      #endregion camera

      #region lights

      public class Light
         {
         public readonly Render3D Owner;
         public bool IsPoint;
         public Vector3 Position;   // the direction of a directional light
         public System.Drawing.Color Color;
         /// <summary>
         /// Used only for point lights: the pixel shader divides by constant + linear*d +
         /// quadratic*d*d, with a floor of 0.001. For (1, 0.1, 0) at distance 10 the light arrives
         /// at half strength.
         /// </summary>
         public double Constant, Linear, Quadratic;

         /// <summary>
         /// Private, so lights come only from the two factory methods below.
         /// </summary>
         Light(Render3D owner, bool isPoint, Vector3 position, System.Drawing.Color color)
            {
            Owner = owner;
            IsPoint = isPoint;
            Position = position;
            Color = color;
            }

         public static Light CreateDirectionalLight(Render3D owner, Vector3 direction, System.Drawing.Color color)
            => new Light(owner, false, direction, color);

         public static Light CreatePointLight(Render3D owner, Vector3 position, System.Drawing.Color color,
            double constant, double linear, double quadratic)
            => new Light(owner, true, position, color) { Constant = constant, Linear = linear, Quadratic = quadratic };
         }

      /// <summary>
      /// Fixes the pixel constant buffer at 1 + 3 * 4 float4 values and matches the shader's
      /// Lights[12] array of three float4 per light; the two must change together.
      /// </summary>
      const int MaxLights = 4;
      protected readonly List<Light> Lights = new List<Light>();

      /// <summary>
      /// Once four lights are held, further ones are not added, but Invalidate still runs.
      /// </summary>
      public void AddLight(Light light)
         {
         if (Lights.Count < MaxLights)
            Lights.Add(light);
         Invalidate();
         }

      #endregion lights

      #region vertices

      IVertexList _VertexList;
      [Browsable(false)]
      public IVertexList VertexList
         {
         get => _VertexList;
         set
            {
            // Assigning null to VertexBuffer disposes the old GPU copy, so the next read uploads
            // the new list.
            _VertexList = value;
            VertexBuffer = null;
            Invalidate();
            }
         }

      [Browsable(false)] public int NumVertices { get; private set; }

      Buffer _VertexBuffer;
      /// <summary>The vertex list on the GPU; setting null rebuilds it from VertexList</summary>
      [Browsable(false)]
      public Buffer VertexBuffer
         {
         get
            {
            // NumVertices is updated on every rebuild. With no list or no vertices the buffer
            // stays null and NumVertices is 0; SetPipeline then binds nothing.
            if (_VertexBuffer == null)
               {
               var vertices = VertexList?.Vertices.ToArray() ?? new VertexShaderInput[0];
               NumVertices = vertices.Length;
               if (NumVertices > 0)
                  _VertexBuffer = Buffer.Create(Device, BindFlags.VertexBuffer, vertices);
               }
            return _VertexBuffer;
            }
         set
            {
            // Only null is accepted, meaning discard; any other value throws.
            if (value != null)
               throw new ArgumentOutOfRangeException();
            _VertexBuffer?.Dispose();
            _VertexBuffer = null;
            Invalidate();
            }
         }

      #endregion vertices

      #region Direct3D resources

      /// <summary>
      /// True once SetStages has bound the stages; nothing in this class clears it.
      /// </summary>
      protected bool PipelineSet;

      // Vertex: 3 x float4 (VertexShaderInput). VS constants: world-view-projection. PS constants: eye (w: light count),
      // then per light position or direction (w 1 = point), colour, attenuation (constant, linear, quadratic).
      const string ShaderSource = @"
cbuffer VSConstants : register(b0) { float4x4 WorldViewProj; };
cbuffer PSConstants : register(b1) { float4 Eye; float4 Lights[12]; };
struct VSIn { float4 Pos : POSITION; float4 Normal : NORMAL; float4 Color : COLOR; };
struct PSIn { float4 Pos : SV_POSITION; float3 World : TEXCOORD0; float3 Normal : NORMAL; float4 Color : COLOR; };
PSIn VS(VSIn i)
{
   PSIn o;
   o.Pos = mul(float4(i.Pos.xyz, 1), WorldViewProj);
   o.World = i.Pos.xyz;
   o.Normal = i.Normal.xyz;
   o.Color = i.Color;
   return o;
}
float4 PS(PSIn i) : SV_TARGET
{
   float3 n = normalize(i.Normal);
   float3 c = 0.2 * i.Color.rgb;
   for (int k = 0; k < (int) Eye.w; k++)
   {
      float4 p = Lights[k * 3];
      float3 att = Lights[k * 3 + 2].xyz;
      float3 d = -normalize(p.xyz);
      float a = 1;
      if (p.w != 0)
      {
         float3 v = p.xyz - i.World;
         float dist = length(v);
         d = v / dist;
         a = 1 / max(att.x + att.y * dist + att.z * dist * dist, 0.001);
      }
      c += i.Color.rgb * Lights[k * 3 + 1].rgb * abs(dot(n, d)) * a;
   }
   return float4(saturate(c), i.Color.a);
}";

      [DllImport("d3dcompiler_47.dll", CharSet = CharSet.Ansi)]
      static extern int D3DCompile(string srcData, IntPtr srcDataSize, string sourceName, IntPtr defines,
         IntPtr include, string entryPoint, string target, int flags1, int flags2, out IntPtr code, out IntPtr errors);

      /// <summary>
      /// Compiles one entry point of the embedded HLSL through d3dcompiler_47. The error blob is
      /// released unread, a failing HRESULT throws, and the bytecode blob is copied into a managed
      /// array before the using disposes it.
      /// </summary>
      static byte[] Compile(string entryPoint, string target)
         {
         int hr = D3DCompile(ShaderSource, (IntPtr) ShaderSource.Length, "Render3D", IntPtr.Zero, IntPtr.Zero,
            entryPoint, target, 0, 0, out IntPtr code, out IntPtr errors);
         if (errors != IntPtr.Zero)
            new Blob(errors).Dispose();
         Marshal.ThrowExceptionForHR(hr);
         using var blob = new Blob(code);
         var bytes = new byte[(int) blob.BufferSize];
         Marshal.Copy(blob.BufferPointer, bytes, 0, bytes.Length);
         return bytes;
         }

      static byte[] _VertexShaderCode, _PixelShaderCode;
      /// <summary>
      /// Compiled on first use and cached in statics shared by every instance and every device,
      /// with shader model 4 targets.
      /// </summary>
      static byte[] VertexShaderCode => _VertexShaderCode ??= Compile("VS", "vs_4_0");
      static byte[] PixelShaderCode => _PixelShaderCode ??= Compile("PS", "ps_4_0");

      VertexShader _VertexShader;
      protected VertexShader VertexShader
         {
         get => _VertexShader ??= new VertexShader(Device, VertexShaderCode);
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            _VertexShader?.Dispose();
            _VertexShader = null;
            }
         }

      PixelShader _PixelShader;
      protected PixelShader PixelShader
         {
         get => _PixelShader ??= new PixelShader(Device, PixelShaderCode);
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            _PixelShader?.Dispose();
            _PixelShader = null;
            }
         }

      Buffer _VertexConstantBuffer;
      protected Buffer VertexConstantBuffer
         {
         // One Matrix, 64 bytes, holding WorldViewProj for register b0.
         get => _VertexConstantBuffer ??= new Buffer(Device, Utilities.SizeOf<Matrix>(), ResourceUsage.Default,
            BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            _VertexConstantBuffer?.Dispose();
            _VertexConstantBuffer = null;
            }
         }

      Buffer _PixelConstantBuffer;
      protected Buffer PixelConstantBuffer
         {
         // 13 float4 values, 208 bytes, a multiple of 16 as constant buffers require; register b1
         // holds the eye and the light array.
         get => _PixelConstantBuffer ??= new Buffer(Device, Utilities.SizeOf<Vector4>() * (1 + 3 * MaxLights),
            ResourceUsage.Default, BindFlags.ConstantBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            _PixelConstantBuffer?.Dispose();
            _PixelConstantBuffer = null;
            }
         }

      Texture2D _DepthBuffer;
      protected Texture2D DepthBuffer
         {
         get => _DepthBuffer ??= new Texture2D(Device, new Texture2DDescription
            {
            Format = Format.D32_Float,
            ArraySize = 1,
            MipLevels = 1,
            Width = (int) Math.Max(1, Dim.x),
            Height = (int) Math.Max(1, Dim.y),
            SampleDescription = SampleDescription,
            Usage = ResourceUsage.Default,
            BindFlags = BindFlags.DepthStencil,
            CpuAccessFlags = CpuAccessFlags.None,
            OptionFlags = ResourceOptionFlags.None
            });
         // The view is disposed before the texture it refers to; both are rebuilt from the current
         // Dim on the next read, so a resize needs DepthBuffer set to null.
         set
            {
            if (value != null)
               throw new ArgumentOutOfRangeException();
            _DepthView?.Dispose();
            _DepthView = null;
            _DepthBuffer?.Dispose();
            _DepthBuffer = null;
            }
         }

      DepthStencilView _DepthView;
      protected DepthStencilView DepthView => _DepthView ??= new DepthStencilView(Device, DepthBuffer);

      /// <summary>Binds shaders, input layout and constant buffers once a device, and the vertex buffer</summary>
      protected void SetPipeline()
         {
         // The stages are bound once; the vertex buffer is rebound on every call, because
         // VertexBuffer may have been rebuilt since.
         if (!PipelineSet)
            SetStages();
         if (VertexBuffer != null)
            Context.InputAssembler.SetVertexBuffers(0,
               new VertexBufferBinding(VertexBuffer, Utilities.SizeOf<VertexShaderInput>(), 0));
         }

      void SetStages()
         {
         // Offsets 0, 16 and 32 are the three float4 fields of VertexShaderInput; the stride
         // passed in SetPipeline is its size, 48 bytes.
         var layout = new InputLayout(Device, VertexShaderCode, new[]
            {
            new InputElement("POSITION", 0, Format.R32G32B32A32_Float, 0, 0),
            new InputElement("NORMAL", 0, Format.R32G32B32A32_Float, 16, 0),
            new InputElement("COLOR", 0, Format.R32G32B32A32_Float, 32, 0)
            });
         Context.InputAssembler.InputLayout = layout;
         Context.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
         // No culling, and the pixel shader takes abs(dot(n, d)), so both faces of a triangle are
         // lit alike whatever the winding order of the mesh.
         Context.Rasterizer.State = new RasterizerState(Device, new RasterizerStateDescription
            { FillMode = FillMode.Solid, CullMode = CullMode.None, IsDepthClipEnabled = true });
         Context.VertexShader.Set(VertexShader);
         Context.VertexShader.SetConstantBuffer(0, VertexConstantBuffer);
         Context.PixelShader.Set(PixelShader);
         Context.PixelShader.SetConstantBuffer(1, PixelConstantBuffer);
         PipelineSet = true;
         }

      /// <summary>Writes the camera and the lights into the constant buffers</summary>
      protected void UpdateConstantBuffers()
         {
         // SharpDX builds row-vector matrices while an HLSL cbuffer is column-major by default;
         // transposing lets mul(float4, WorldViewProj) in the vertex shader give the same product.
         var wvp = ViewMatrix * ProjectionMatrix;
         wvp.Transpose();
         Context.UpdateSubresource(ref wvp, VertexConstantBuffer);

         var ps = new Vector4[1 + 3 * MaxLights];
         // The w component carries the light count, which bounds the pixel shader's loop.
         ps[0] = new Vector4(D3D.FMV3toV3(Eye), Lights.Count);
         for (int i = 0; i < Lights.Count; i++)
            {
            var light = Lights[i];
            // A w of 1 marks a point light; for a directional light the shader lights along
            // -normalize(Position).
            ps[1 + 3 * i] = new Vector4(D3D.FMV3toV3(light.Position), light.IsPoint ? 1 : 0);
            ps[2 + 3 * i] = D3D.ColorToV4(light.Color);
            // The fourth component is unused by the shader.
            ps[3 + 3 * i] = new Vector4((float) light.Constant, (float) light.Linear, (float) light.Quadratic, 0);
            }
         // Slots past Lights.Count stay zero and the shader never reads them.
         Context.UpdateSubresource(ps, PixelConstantBuffer);
         }

      #endregion Direct3D resources
      }
   }
