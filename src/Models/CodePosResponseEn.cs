namespace ValtaRo.Models
{
    /// <summary>
    /// Код ответа терминала
    /// </summary>
    public enum CodePosResponseEn : byte
    {
        NotSuccess = 0,
        Success = 1,
        InProgress = 2,
        Busy = 3
    }
}
