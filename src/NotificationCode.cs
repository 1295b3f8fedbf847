namespace Protocols
{
    /// <summary>
    /// Codes follow in declaration order from 0, so existing members must keep their positions.
    /// </summary>
    internal enum NotificationCode : byte
    {
        // нет файла конфигурации
        DefaultConfiguration, 
        //signal to start upload configuration
        ConfigurationUploadOk, 

        //сигнал, что конфигурация применена и нет необходимости в перезагрузке станции
        ConfigurationAppliedAndRestarted,
        //сигнал, что конфигурация применена, но необходимо перезагружтить станцию для того, чтобы получился запуск
        //под новой конфигурацией
        ConfigurationAppliedNeedRestart,
        ConfigurationTypeError,
        ConfigurationCrcError
    }
}
