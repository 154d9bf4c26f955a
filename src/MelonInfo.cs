using MelonLoader;

// Registers Main with the mod loader.
[assembly: MelonInfo(typeof(NpcVoiceMod.Main), "NpcVoiceMod", "1.0.0", "NpcVoiceMod")]
[assembly: MelonGame("Stress Level Zero", "BONELAB")]
