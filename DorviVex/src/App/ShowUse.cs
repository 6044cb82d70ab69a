using DorviVex.Core.Files;

namespace DorviVex.App;

// Ce que chaque spectacle utilise — pour ne démarrer (ni arrêter) que ce qui sert, et pas un robot
// quand la musique suffit.
public readonly record struct ShowUse(bool Robot, bool Sound, bool AutoAdvance)
{
    public static ShowUse Of(Show show)
    {
        bool robot = false, sound = false, auto = false;
        foreach (var st in show.Steps)
        {
            if (st.Trigger.StartsWith("auto", StringComparison.OrdinalIgnoreCase) ||
                st.Trigger.Equals("chain", StringComparison.OrdinalIgnoreCase)) auto = true;
            if (!string.IsNullOrWhiteSpace(st.ExtraCommands)) sound = true;
            foreach (var tr in st.Tracks)
                foreach (var it in tr.Items)
                    switch (it.Type.ToLowerInvariant())
                    {
                        case "robot": robot = true; if (it.Pa) sound = true; break;
                        case "masque": if (!string.IsNullOrEmpty(it.Param)) sound = true; break;
                        case "media": case "audio-stop": case "audio-volume": sound = true; break;
                    }
        }
        return new ShowUse(robot, sound, auto);
    }
}
