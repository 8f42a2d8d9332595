using System;
using System.Net.Http;
using System.Text.Json;

namespace DalmeTix.Controls;

internal sealed partial class MunicipalDirectoryPanel
{
	/// <summary>One municipal user, with a display label for the selector.</summary>
	private sealed record Person(int UserId, string Name, string Surname, string Username)
	{
		/// <summary>
		/// Trim drops the space left when Name or Surname is empty, so Name "" with Surname
		/// "Petrov" and Username "pp" gives "Petrov · pp". The separator is appended after
		/// trimming, so when both names are empty the label still starts with a space, as " · pp".
		/// </summary>
		internal string Label => $"{Name} {Surname}".Trim() + " · " + Username;
	}

	/// <summary>One user's plan-validity grant.</summary>
	private sealed record Grant(int UserId, DateOnly ValidTo, string Act);

	/// <summary>The listed rows, whether another page exists, whether management applies, and the assignable users and their grants.</summary>
	private sealed record DirectoryList(
		Entry[] Rows,
		bool HasMore,
		bool CanManage,
		Person[] People,
		Grant[] Grants);

	/// <summary>One street/house pair chosen for a resident's primary address.</summary>
	private sealed record AddressSelection(Guid SettlementId, Guid StreetId, string HouseNumber);

	/// <summary>One settlement with its version and optional resident, household and street counts.</summary>
	private sealed record Settlement(
		Guid SettlementId,
		string Name,
		long Version,
		long? ResidentCount,
		long? HouseholdCount,
		long? StreetCount);

	/// <summary>A plain list of settlements.</summary>
	private sealed record SettlementList(Settlement[] Rows);

	/// <summary>A resident's personal details and optional street address within a settlement.</summary>
	private sealed record ResidentDetails(
		Guid SettlementId,
		string FirstName,
		string LastName,
		string Embg,
		string Phone,
		string Email,
		DateOnly? BirthDate,
		Guid? StreetId = null,
		string? HouseNumber = null);

	private sealed record ResidentDetailsResult(ResidentDetails Details);

	private sealed record Street(Guid StreetId, Guid SettlementId, string Name, string Settlement, long Version);

	private sealed record StreetList(Street[] Rows);
}
