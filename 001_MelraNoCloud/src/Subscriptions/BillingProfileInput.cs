/*
 * Immutable record holding four billing-profile strings: first name, last name, country and fiscal
 * code.
 */
namespace MelraNo.Cloud.Subscriptions;

public sealed record BillingProfileInput(
	string FirstName,
	string LastName,
	string Country,
	string FiscalCode);
