namespace Protocols
{
    internal enum UploadingResultCode : byte
    {
        /// <summary>
        /// Ok is 0; codes are implicit, so order matters.
        /// </summary>
        Ok, //блок принят успешно
        MismatchBlockNumber, //ошибка в номере блока
        NeedReload,
        Halt
    }
}
