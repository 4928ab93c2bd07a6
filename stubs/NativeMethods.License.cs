// Заглушка (stand-in): проверка подписи лицензионного ключа. Настоящая проверка
// идёт по ключу производителя, которого в проекте нет, поэтому эта заглушка
// отклоняет любой ключ. Программа работает только в 24-часовом демо-режиме.
namespace SL_SysMonitor;

internal static unsafe partial class NativeMethods
{
    /// <summary>1 — подпись верна. Заглушка: всегда 0.</summary>
    public static int sl_verify_license(byte* payload, int payloadLength, byte* signature, int signatureLength) => 0;
}
