namespace SL_SysMonitor;

/// <summary>Где записан элемент автозагрузки.</summary>
public enum StartupKind
{
    /// <summary>
    /// Registry kinds come first and folder kinds after; reordering the members changes their
    /// numeric values.
    /// </summary>
    RegistryCurrentUser,
    RegistryLocalMachine,
    RegistryLocalMachine32,
    FolderUser,
    FolderCommon,
}
