/*
 * Contact storage contract: reads, saves and deletes contacts, plans an import before applying it,
 * and also serves address suggestions.
 */
using BrivoTor.Mail.Core.Mail;

namespace BrivoTor.Mail.Core.Contacts;

public interface IContactStore : IAddressSuggestions
{
    event Action? Changed;
    IReadOnlyList<Contact> GetAll();
    Contact? Get(string id);
    Contact? FindByAddress(string address);
    void Save(Contact contact);
    void Delete(IEnumerable<string> ids);
    ImportPlan Plan(IReadOnlyList<Contact> incoming);
    void Apply(ImportPlan plan);
}
