using System;

namespace WELRINEX.Polux.Communication
{
    /// <summary>
    /// Delegate appelée quand un message est recu.
    /// </summary>
    /// <param name="p_objSender"></param>
    /// <param name="p_cargMessage"></param>
    public delegate void ResponseReceivedEventHandler(object p_objSender, ResponseReceivedEventHandlerArgs p_cargMessage);
}
