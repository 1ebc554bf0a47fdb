namespace CaldeTo.Core.Photos;

/// <summary>Coordenadas EXIF convertidas: grados decimales con signo.</summary>
public readonly record struct GeoPoint(double Latitude, double Longitude);
