namespace NetWiCoLib
{
    /// <summary>
    /// Stavové kódy COMListeneru. Odpověď na dotaz ECHO je posílá jako číslo.
    /// </summary>
    public enum ErrorCodes
    {
        ok = 0,
        weightNotStable,
        weightFormatDecodeError,
        weightValidityTestError,
        divideError,
        readTimeout,
        serialPortReadError,
        serialPortReadTimeout
    }
}
