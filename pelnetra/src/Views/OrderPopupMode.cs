/*
 * What OrderConfirmPopup asks for: an accept time (store, takeout, delivery) or a cancel reason.
 */
namespace pelnetra.Views
{
    public enum OrderPopupMode
    {
        AcceptStore,
        AcceptTakeout,
        AcceptDelivery,
        CancelStore,
        CancelTakeout,
        CancelDelivery
    }
}
