namespace DorviVex.Core;

/// <summary>Un canal d'un modèle de projecteur tel que l'assistant le voit.</summary>
public sealed class AiChannel
{
    public int Index;
    public byte Neutral;
    public bool Locked;
    public (int Lo, int Hi)? StrobeRange;
    public string Name = "";
    public string Role = "";
    public int FineOf = -1;
    public int Cell = -1;
    public string Part = "";
    public List<(int Lo, int Hi, string Label)> Forbidden = new();
    public List<(int Value, byte R, byte G, byte B, string Name)> Wheel = new();
    public string Capabilities = "";
}
