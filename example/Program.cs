/*
 * Runs the three schedule-manager calls in order for a token, machine ID and upload size taken
 * from the command line, and prints each result. It reserves a slot, asks whether a reservation
 * now exists, then records an upload of that size.
 */
#region Using Directives

using System;
using Encore.BL.ScheduleMgmt;
using Encore.DataContainers.Security;

#endregion Using Directives

// The web tier's part: dotnet run --project example -- TOKEN MACHINE SIZE
var authToken = new AuthToken { Value = args[0] };
var manager = UploadScheduleManager.Factory();

// A null result is printed as "no reservation", so this call can return no object at all.
var reservation = manager.MakeClientUploadReservation(authToken, args[1]);
Console.WriteLine(reservation == null
    ? "MakeClientUploadReservation: no reservation"
    : $"MakeClientUploadReservation: {reservation.Response} in {reservation.WhenInMilliseconds} ms");

// ms is how many milliseconds remain until the reservation starts, and it is printed even when
// hasReservation is false.
var hasReservation = manager.DoesClientHaveExistingReservation(authToken, out var ms);
Console.WriteLine($"DoesClientHaveExistingReservation: {hasReservation}, starts in {ms} ms");

// int.Parse throws if the third argument is not a whole number.
var inserted = manager.TryToInsertComplianceImportJob(authToken, int.Parse(args[2]), out var response);
Console.WriteLine($"TryToInsertComplianceImportJob: {inserted}, {response.Response} in {response.WhenInMilliseconds} ms");
