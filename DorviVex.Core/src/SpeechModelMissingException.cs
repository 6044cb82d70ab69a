namespace DorviVex.Core;

/// <summary>La langue demandée n'a pas encore son modèle sur le disque.</summary>
public sealed class SpeechModelMissingException : Exception
{
    public SpeechModels.Lang Lang { get; }

    public SpeechModelMissingException(SpeechModels.Lang lang)
        : base(Loc.T("modèle de reconnaissance vocale « {0} » pas encore installé", lang.Name))
    {
        Lang = lang;
    }
}
