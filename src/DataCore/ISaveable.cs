namespace DataCore
{
    /// <summary>
    /// An object whose state is written to and read from the user's SaveData.
    /// </summary>
    public interface ISaveable
    {
        void PopulateSaveData(SaveData saveData);
        void LoadFromSaveData(SaveData saveData);
    }
}
