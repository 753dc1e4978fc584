/*
 * Handler signatures for balloon changes and submitted responses, each receiving the sender and
 * its event data.
 */
namespace OpenNETCF.WindowsCE.Forms
{
    public delegate void BalloonChangedEventHandler(object sender, BalloonChangedEventArgs balevent);

    public delegate void ResponseSubmittedEventHandler(object sender, ResponseSubmittedEventArgs respevent);
}
