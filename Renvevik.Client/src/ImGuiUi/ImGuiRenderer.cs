using System.Runtime.InteropServices;
using ImGuiNET;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Renvevik.Client.Input;

namespace Renvevik.Client.ImGuiUi;

/// <summary>
/// ImGui drawn through MonoGame. Each renderer keeps an ImGui context of its own, fed from the
/// game's input; a frame is laid out between <see cref="BeforeLayout"/> and
/// <see cref="AfterLayout"/>, which draws it. The context gets only the keys and text of the
/// frames it is drawn: those that came while it was not drawn are dropped.
/// </summary>
internal sealed class ImGuiRenderer : IDisposable
{
    private readonly GraphicsDevice _device;
    private readonly IInputSource _input;
    private readonly IntPtr _context;
    private readonly BasicEffect _effect;
    private readonly RasterizerState _rasterizer = new()
    {
        CullMode = CullMode.None,
        FillMode = FillMode.Solid,
        ScissorTestEnable = true,
    };
    private readonly Dictionary<IntPtr, Texture2D> _textures = new();
    private int _nextTextureId = 1;
    private Texture2D? _fontTexture;
    private DynamicVertexBuffer? _vertexBuffer;
    private DynamicIndexBuffer? _indexBuffer;
    private byte[] _vertexData = [];
    private byte[] _indexData = [];
    private int _lastScroll;
    private readonly List<Action<ImGuiIOPtr>> _pendingKeys = [];
    private TimeSpan? _lastLayout;

    public ImGuiRenderer(Game game, IInputSource input)
    {
        ArgumentNullException.ThrowIfNull(game);
        _input = input ?? throw new ArgumentNullException(nameof(input));
        _device = game.GraphicsDevice;
        _context = ImGui.CreateContext();
        Activate();
        _effect = new BasicEffect(_device) { TextureEnabled = true, VertexColorEnabled = true };
        // Taken now so the first frame scrolls by the change since construction, not by the whole
        // accumulated value.
        _lastScroll = input.Mouse.ScrollWheelValue;
        input.TextInput += c =>
        {
            // Tab and the control characters travel as keys, not text.
            if (char.IsControl(c)) return;
            // Queued rather than applied, because events can arrive outside BeforeLayout. The
            // queue is replayed there after this context is made current.
            _pendingKeys.Add(io => io.AddInputCharacter(c));
        };
        input.KeyDown += key => OnKey(key, true);
        input.KeyUp += key => OnKey(key, false);
        RebuildFontAtlas();
    }

    /// <summary>When set and true, Tab is left to the game instead of moving ImGui's focus.</summary>
    public Func<bool>? TabBelongsToGame { get; set; }

    /// <summary>Makes this renderer's context the current one.</summary>
    public void Activate() => ImGui.SetCurrentContext(_context);

    /// <summary>Builds the font texture from the context's fonts and hands it to ImGui.</summary>
    public unsafe void RebuildFontAtlas()
    {
        Activate();
        ImGuiIOPtr io = ImGui.GetIO();
        // The atlas needs at least one font to build.
        if (io.Fonts.Fonts.Size == 0) io.Fonts.AddFontDefault();
        io.Fonts.GetTexDataAsRGBA32(out byte* pixels, out int width, out int height, out int bytesPerPixel);
        // The format is RGBA32, so bytesPerPixel is 4; a 512 by 64 atlas is 131072 bytes.
        var data = new byte[width * height * bytesPerPixel];
        Marshal.Copy(new IntPtr(pixels), data, 0, data.Length);
        var texture = new Texture2D(_device, width, height, false, SurfaceFormat.Color);
        texture.SetData(data);
        if (_fontTexture is not null)
        {
            // The old texture's ids are dropped before it is disposed, so no draw command finds a
            // disposed texture. Ids are never reused, since the counter only grows.
            foreach (var bound in _textures.Where(t => t.Value == _fontTexture).ToList()) _textures.Remove(bound.Key);
            _fontTexture.Dispose();
        }
        _fontTexture = texture;
        io.Fonts.SetTexID(Bind(texture));
        // The pixels now live in the GPU texture, so ImGui's CPU copy is freed.
        io.Fonts.ClearTexData();
    }

    public void BeforeLayout(GameTime gameTime)
    {
        Activate();
        ImGuiIOPtr io = ImGui.GetIO();
        // ImGui requires a positive DeltaTime, so a frame with no elapsed time is given 0.1 ms
        // instead.
        io.DeltaTime = MathF.Max((float)gameTime.ElapsedGameTime.TotalSeconds, 1e-4f);
        io.DisplaySize = new System.Numerics.Vector2(_device.PresentationParameters.BackBufferWidth,
            _device.PresentationParameters.BackBufferHeight);
        io.DisplayFramebufferScale = System.Numerics.Vector2.One;
        // Keys and text are handed on only if this context was drawn in the frame before, else
        // they came while another screen had the keyboard, and the keys it saw held are let go.
        if (_lastLayout != gameTime.TotalGameTime - gameTime.ElapsedGameTime)
        {
            _pendingKeys.Clear();
            io.ClearInputKeys();
        }
        foreach (Action<ImGuiIOPtr> key in _pendingKeys) key(io);
        _pendingKeys.Clear();
        // The next frame passes the check only if its total minus its elapsed equals this; drawn
        // at 2.000 s, a frame at 2.016 s with 0.016 s elapsed matches. Before the first frame this
        // is null and never matches.
        _lastLayout = gameTime.TotalGameTime;
        MouseState mouse = _input.Mouse;
        io.AddFocusEvent(_input.Active);
        io.AddMousePosEvent(mouse.X, mouse.Y);
        io.AddMouseButtonEvent(0, mouse.LeftButton == ButtonState.Pressed);
        io.AddMouseButtonEvent(1, mouse.RightButton == ButtonState.Pressed);
        io.AddMouseButtonEvent(2, mouse.MiddleButton == ButtonState.Pressed);
        int scroll = mouse.ScrollWheelValue;
        // ScrollWheelValue only accumulates. The change since the last frame is divided by 120,
        // one notch, so a change of 240 scrolls 2 steps.
        io.AddMouseWheelEvent(0f, (scroll - _lastScroll) / 120f);
        _lastScroll = scroll;
        ImGui.NewFrame();
    }

    public void AfterLayout()
    {
        Activate();
        ImGui.Render();
        Draw(ImGui.GetDrawData());
    }

    public void Dispose()
    {
        ImGui.DestroyContext(_context);
        _effect.Dispose();
        _rasterizer.Dispose();
        _fontTexture?.Dispose();
        _vertexBuffer?.Dispose();
        _indexBuffer?.Dispose();
    }

    private IntPtr Bind(Texture2D texture)
    {
        var id = new IntPtr(_nextTextureId++);
        _textures[id] = texture;
        return id;
    }

    private void OnKey(Keys key, bool down)
    {
        if (key == Keys.Tab && TabBelongsToGame?.Invoke() == true) return;
        _pendingKeys.Add(io =>
        {
            switch (key)
            {
                // ImGui's shortcuts read the ModCtrl, ModShift and ModAlt flags, so these are sent
                // along with the left or right key.
                case Keys.LeftControl or Keys.RightControl: io.AddKeyEvent(ImGuiKey.ModCtrl, down); break;
                case Keys.LeftShift or Keys.RightShift: io.AddKeyEvent(ImGuiKey.ModShift, down); break;
                case Keys.LeftAlt or Keys.RightAlt: io.AddKeyEvent(ImGuiKey.ModAlt, down); break;
            }
            if (KeyOf(key) is { } imguiKey) io.AddKeyEvent(imguiKey, down);
        });
    }

    /// <summary>
    /// Keys not listed reach ImGui only as text. A, C, V, X, Y and Z are mapped for the select-all,
    /// copy, paste, cut, redo and undo shortcuts.
    /// </summary>
    private static ImGuiKey? KeyOf(Keys key) => key switch
    {
        Keys.Tab => ImGuiKey.Tab,
        Keys.Left => ImGuiKey.LeftArrow,
        Keys.Right => ImGuiKey.RightArrow,
        Keys.Up => ImGuiKey.UpArrow,
        Keys.Down => ImGuiKey.DownArrow,
        Keys.PageUp => ImGuiKey.PageUp,
        Keys.PageDown => ImGuiKey.PageDown,
        Keys.Home => ImGuiKey.Home,
        Keys.End => ImGuiKey.End,
        Keys.Insert => ImGuiKey.Insert,
        Keys.Delete => ImGuiKey.Delete,
        Keys.Back => ImGuiKey.Backspace,
        Keys.Space => ImGuiKey.Space,
        Keys.Enter => ImGuiKey.Enter,
        Keys.Escape => ImGuiKey.Escape,
        Keys.LeftControl => ImGuiKey.LeftCtrl,
        Keys.RightControl => ImGuiKey.RightCtrl,
        Keys.LeftShift => ImGuiKey.LeftShift,
        Keys.RightShift => ImGuiKey.RightShift,
        Keys.LeftAlt => ImGuiKey.LeftAlt,
        Keys.RightAlt => ImGuiKey.RightAlt,
        Keys.A => ImGuiKey.A,
        Keys.C => ImGuiKey.C,
        Keys.V => ImGuiKey.V,
        Keys.X => ImGuiKey.X,
        Keys.Y => ImGuiKey.Y,
        Keys.Z => ImGuiKey.Z,
        _ => null,
    };

    private unsafe void Draw(ImDrawDataPtr drawData)
    {
        if (drawData.CmdListsCount == 0 || drawData.TotalVtxCount == 0) return;

        // The whole frame's vertices and indices go up in one buffer of each.
        int vertexBytes = drawData.TotalVtxCount * DrawVertDeclaration.Size;
        // Indices are 16-bit, matching IndexElementSize.SixteenBits below.
        int indexBytes = drawData.TotalIdxCount * sizeof(ushort);
        if (_vertexBuffer is null || _vertexBuffer.VertexCount < drawData.TotalVtxCount)
        {
            _vertexBuffer?.Dispose();
            // Buffers grow to 1.5 times the need and never shrink, so a slowly growing UI does not
            // reallocate every frame; 1000 vertices get room for 1500.
            _vertexBuffer = new DynamicVertexBuffer(_device, DrawVertDeclaration.Declaration, drawData.TotalVtxCount * 3 / 2, BufferUsage.None);
            _vertexData = new byte[_vertexBuffer.VertexCount * DrawVertDeclaration.Size];
        }
        if (_indexBuffer is null || _indexBuffer.IndexCount < drawData.TotalIdxCount)
        {
            _indexBuffer?.Dispose();
            _indexBuffer = new DynamicIndexBuffer(_device, IndexElementSize.SixteenBits, drawData.TotalIdxCount * 3 / 2, BufferUsage.None);
            _indexData = new byte[_indexBuffer.IndexCount * sizeof(ushort)];
        }

        int vertexAt = 0, indexAt = 0;
        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            ImDrawListPtr list = drawData.CmdLists[n];
            fixed (byte* vertexDestination = &_vertexData[vertexAt * DrawVertDeclaration.Size])
            fixed (byte* indexDestination = &_indexData[indexAt * sizeof(ushort)])
            {
                // Lists are copied back to back. vertexAt and indexAt count elements and are
                // turned into byte offsets.
                Buffer.MemoryCopy((void*)list.VtxBuffer.Data, vertexDestination, _vertexData.Length - vertexAt * DrawVertDeclaration.Size,
                    list.VtxBuffer.Size * DrawVertDeclaration.Size);
                Buffer.MemoryCopy((void*)list.IdxBuffer.Data, indexDestination, _indexData.Length - indexAt * sizeof(ushort),
                    list.IdxBuffer.Size * sizeof(ushort));
            }
            vertexAt += list.VtxBuffer.Size;
            indexAt += list.IdxBuffer.Size;
        }
        _vertexBuffer.SetData(_vertexData, 0, vertexBytes);
        _indexBuffer.SetData(_indexData, 0, indexBytes);

        // The game's device state is saved here and put back after drawing.
        Rectangle scissor = _device.ScissorRectangle;
        BlendState blend = _device.BlendState;
        DepthStencilState depth = _device.DepthStencilState;
        RasterizerState rasterizer = _device.RasterizerState;
        // ImGui's colours carry straight, not premultiplied, alpha.
        _device.BlendState = BlendState.NonPremultiplied;
        _device.DepthStencilState = DepthStencilState.None;
        // Culling is off because ImGui's triangles may wind either way. Scissoring is on so that
        // clip rectangles apply.
        _device.RasterizerState = _rasterizer;
        _device.SamplerStates[0] = SamplerState.LinearClamp;
        _device.SetVertexBuffer(_vertexBuffer);
        _device.Indices = _indexBuffer;
        ImGuiIOPtr io = ImGui.GetIO();
        _effect.World = Matrix.Identity;
        _effect.View = Matrix.Identity;
        // Maps pixel coordinates with y pointing down, with (0,0) at the top left.
        _effect.Projection = Matrix.CreateOrthographicOffCenter(0f, io.DisplaySize.X, io.DisplaySize.Y, 0f, -1f, 1f);

        vertexAt = 0;
        indexAt = 0;
        for (int n = 0; n < drawData.CmdListsCount; n++)
        {
            ImDrawListPtr list = drawData.CmdLists[n];
            for (int c = 0; c < list.CmdBuffer.Size; c++)
            {
                ImDrawCmdPtr command = list.CmdBuffer[c];
                // Commands with a callback or no elements draw nothing here. Neither do those
                // whose texture id did not come from Bind.
                if (command.UserCallback != IntPtr.Zero || command.ElemCount == 0) continue;
                if (!_textures.TryGetValue(command.TextureId, out Texture2D? texture)) continue;
                System.Numerics.Vector4 clip = command.ClipRect;
                // ClipRect holds two corners; (10,20,110,70) becomes a rectangle at (10,20), 100
                // wide and 50 high.
                _device.ScissorRectangle = new Rectangle((int)clip.X, (int)clip.Y, (int)(clip.Z - clip.X), (int)(clip.W - clip.Y));
                _effect.Texture = texture;
                foreach (EffectPass pass in _effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    // Each list's indices count from its own first vertex, so the base vertex adds
                    // the list's place in the shared buffer.
                    _device.DrawIndexedPrimitives(PrimitiveType.TriangleList, vertexAt + (int)command.VtxOffset,
                        indexAt + (int)command.IdxOffset, (int)command.ElemCount / 3);
                }
            }
            // Advances past this list only after all its commands, matching the order in which
            // lists were copied.
            vertexAt += list.VtxBuffer.Size;
            indexAt += list.IdxBuffer.Size;
        }

        _device.ScissorRectangle = scissor;
        _device.BlendState = blend;
        _device.DepthStencilState = depth;
        _device.RasterizerState = rasterizer;
    }
}
