/*
 * Mirrors Direct3D 11 and DXGI descriptor structures for calls made through raw COM pointers, with
 * nint for pointers and handles and int for enums and BOOLs. N3Vt gives the method-table slot of
 * each interface method used, so a call reads the function pointer at that index in the object's
 * table. Field order and types must match the native layouts exactly, because these structs are
 * passed by pointer and read field by field on the native side.
 */
using System;

namespace DesktopWin;

internal struct N3SubresourceData
{
    /// <summary>
    /// Pointer to the initial data; the two pitches give the bytes per row and per depth slice.
    /// </summary>
    public nint pSysMem;
    public uint SysMemPitch;
    public uint SysMemSlicePitch;
}

internal struct N3SwapChainDesc
{
    /// <summary>
    /// Flattened swap-chain description: width and height, refresh rate as numerator over
    /// denominator, then format, scanline ordering and scaling, then sample count and quality.
    /// </summary>
    public uint Width, Height, RefreshNum, RefreshDen;
    public int Format, ScanlineOrdering, Scaling;
    public uint SampleCount, SampleQuality, BufferUsage, BufferCount;
    public nint OutputWindow;
    /// <summary>
    /// Windowed is a 4-byte Win32 BOOL, hence int rather than bool.
    /// </summary>
    public int Windowed, SwapEffect;
    public uint Flags;
}

internal struct N3InputElementDesc
{
    /// <summary>
    /// Pointer to a null-terminated ANSI semantic string, which must stay valid while the input
    /// layout is created.
    /// </summary>
    public nint SemanticName;
    public uint SemanticIndex;
    public int Format;
    public uint InputSlot, AlignedByteOffset;
    public int InputSlotClass;
    public uint InstanceDataStepRate;
}

internal struct N3Viewport { public float X, Y, Width, Height, MinDepth, MaxDepth; }

internal struct N3Texture2DDesc
{
    public uint Width, Height, MipLevels, ArraySize;
    public int Format;
    public uint SampleCount, SampleQuality;
    public int Usage;
    public uint BindFlags, CPUAccessFlags, MiscFlags;
}

internal struct N3BufferDesc
{
    public uint ByteWidth;
    public int Usage;
    public uint BindFlags, CPUAccessFlags, MiscFlags, StructureByteStride;
}

internal struct N3QueryDesc { public int Query; public uint MiscFlags; }

/// <summary>
/// When Disjoint is nonzero, the timestamps taken in that interval can't be used; Frequency is
/// ticks per second.
/// </summary>
internal struct N3TimestampDisjoint { public ulong Frequency; public int Disjoint; }

internal static class N3DescInts
{
    public const int Rasterizer = 10, DepthStencil = 13, Blend = 66;
}

internal static class N3Vt
{
    /// <summary>
    /// Slots count from 0 in declaration order, with IUnknown's QueryInterface, AddRef and Release
    /// first; a wrong index calls a different method with the same arguments.
    /// </summary>
    public const int IUnknown_Release = 2;
    public const int ID3D11Device_CreateBuffer = 3;
    public const int ID3D11Device_CreateTexture2D = 5;
    public const int ID3D11Device_CreateRenderTargetView = 9;
    public const int ID3D11Device_CreateDepthStencilView = 10;
    public const int ID3D11Device_CreateInputLayout = 11;
    public const int ID3D11Device_CreateVertexShader = 12;
    public const int ID3D11Device_CreatePixelShader = 15;
    public const int ID3D11Device_CreateBlendState = 20;
    public const int ID3D11Device_CreateDepthStencilState = 21;
    public const int ID3D11Device_CreateRasterizerState = 22;
    public const int ID3D11Device_CreateQuery = 24;
    public const int ID3D11Device_CheckMultisampleQualityLevels = 30;

    public const int ID3D11DeviceContext_VSSetConstantBuffers = 7;
    public const int ID3D11DeviceContext_PSSetShader = 9;
    public const int ID3D11DeviceContext_VSSetShader = 11;
    public const int ID3D11DeviceContext_DrawIndexed = 12;
    public const int ID3D11DeviceContext_Draw = 13;
    public const int ID3D11DeviceContext_PSSetConstantBuffers = 16;
    public const int ID3D11DeviceContext_IASetInputLayout = 17;
    public const int ID3D11DeviceContext_IASetVertexBuffers = 18;
    public const int ID3D11DeviceContext_IASetIndexBuffer = 19;
    public const int ID3D11DeviceContext_IASetPrimitiveTopology = 24;
    public const int ID3D11DeviceContext_Begin = 27;
    public const int ID3D11DeviceContext_End = 28;
    public const int ID3D11DeviceContext_GetData = 29;
    public const int ID3D11DeviceContext_OMSetRenderTargets = 33;
    public const int ID3D11DeviceContext_OMSetBlendState = 35;
    public const int ID3D11DeviceContext_OMSetDepthStencilState = 36;
    public const int ID3D11DeviceContext_RSSetState = 43;
    public const int ID3D11DeviceContext_RSSetViewports = 44;
    public const int ID3D11DeviceContext_UpdateSubresource = 48;
    public const int ID3D11DeviceContext_ClearRenderTargetView = 50;
    public const int ID3D11DeviceContext_ClearDepthStencilView = 53;
    public const int ID3D11DeviceContext_ResolveSubresource = 57;
    public const int ID3D11DeviceContext_ClearState = 110;
    public const int ID3D11DeviceContext_Flush = 111;

    public const int IDXGISwapChain_GetParent = 6;
    public const int IDXGISwapChain_Present = 8;
    public const int IDXGISwapChain_GetBuffer = 9;
    public const int IDXGISwapChain_ResizeBuffers = 13;

    public const int IDXGIFactory_MakeWindowAssociation = 8;

    public const int ID3D10Blob_GetBufferPointer = 3;
    public const int ID3D10Blob_GetBufferSize = 4;
}
