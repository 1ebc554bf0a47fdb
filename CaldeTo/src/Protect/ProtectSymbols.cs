using Microsoft.UI.Xaml.Media;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace CaldeTo.Views.Protect;

/// <summary>Los símbolos de Protect, dibujados por <see cref="ProtectGlyph"/>.</summary>
internal enum ProtectSymbol
{
    CheckmarkBold, CheckmarkCircleFill, CheckmarkSeal, CheckmarkShieldFill, Circle, Clock,
    CloudLock, CloudLockFill, Connected, Ellipsis, Globe, GlobeShield, InfoCircle, LockFill,
    LockShieldFill, MinusCircle, Power, PowerBold, Shield, ShieldFill, ShieldHalf, ShieldSlash,
    WarningFill, Xmark,
}

/// <summary>
/// Los trazados de cada símbolo sobre un lienzo de 24×24; las piezas de trazo llevan
/// <c>Tag = "stroke"</c>. Los dibujos no están en el repositorio: cada símbolo es un hueco en
/// blanco hasta que se añadan.
/// </summary>
internal static class ProtectSymbols
{
    public static IEnumerable<Path> Build(ProtectSymbol symbol) => [new Path { Data = new PathGeometry() }];

    /// <summary>El escudo del hero (se estira a 86×102); en blanco, como los símbolos.</summary>
    public static Geometry ShieldFillGeometry() => new PathGeometry();
}
