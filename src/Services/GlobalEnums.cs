namespace ObtaZo.Services
{
    /// <summary>
    /// Auth styles for CLOB (Order Book) API calls.
    /// </summary>
    // POLY_ADDRESS / body in the HMAC message / builder headers:
    //   Balance: funded wallet (proxy) / no / no.   Data: signer EOA / no / no (GET orders, trades).
    //   Trading: signer EOA / yes / no (DELETE /order).   ClobOrder: signer EOA / yes / yes (POST /order).
    //   EmptyBody: signer EOA / no / yes (GET /auth/builder-api-key).
    //   LastDevelopmentBaseline: signer EOA / yes, even when empty / no (POST /auth/builder-api-key).
    public enum ClobAuthStyle
    {
        /// <summary>
        /// Balance is member 0, so an unset ClobAuthStyle value means Balance auth.
        /// </summary>
        Balance,
        Data,
        Trading,
        ClobOrder,
        EmptyBody,
        LastDevelopmentBaseline
    }

    public enum ServiceStatus 
    { 
        /// <summary>
        /// Checking is member 0 and therefore the default for any unset ServiceStatus.
        /// </summary>
        Checking, 
        Online, 
        Offline, 
        Error 
    }
}
