namespace ZALLAFEN.Core.Engine.Enums
{
    /// <summary>
    /// Codes are explicit and stable; OK is 0, so a default-initialised value reads as success.
    /// </summary>
    public enum ErrorMessage
    {
        OK = 0,
        UnknownError = 1,
        FileNotFound = 2,
        /// <summary>
        /// Several codes overlap in meaning, so callers should compare against the exact value they
        /// expect.
        /// </summary>
        FolderAlreadyExist = 3, //папка вже створена
        DirectoryNotFound = 4,
        FilesListEmpty = 5, //на вході був пустий список файлів
        CouldNotBeUsed = 6, //файл не вдалося використати
        EmptyInputFilesList = 7, //вказаний список вхідних файлів порожній
        NullInputPath = 8, //не вказаний вхідний шлях
        EmptyInputPath = 9, //вхідний шлях порожній
        EmptyFileName = 10, //була передана порожня назва файлу
        CouldNotAccess = 11 //до файлу не вдалося отримати доступ
    }
}
