/*
 * Contract for calling, texting or emailing a contact, importing a vCard, and checking whether
 * calls and SMS are possible.
 */
namespace Core.PCL
{
    public interface IContactService
    {
        void CallNumber(string phoneNumber);

        void ComposeSms(string phoneNumber);

        void ComposeEmail(string email);

        void ImportVCard(string vCard);

        bool CanMakePhoneCalls();

        bool CanSendSMS();

    }
}
