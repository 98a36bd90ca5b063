// The game collects [RegisterAchievement] and [ConCommand] only from assemblies that opt in.
[assembly: HG.Reflection.SearchableAttribute.OptIn]
