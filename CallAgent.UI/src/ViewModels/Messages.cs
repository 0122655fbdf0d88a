using CallAgent.Core.Models;

namespace CallAgent.UI.ViewModels;

/// <summary>Message sent when a new contact is successfully added.</summary>
/// <param name="Contact">The added contact.</param>
public record ContactAddedMessage(Contact Contact);

/// <summary>Message sent when a contact is successfully deleted.</summary>
/// <param name="Contact">The deleted contact.</param>
public record ContactDeletedMessage(Contact Contact);
