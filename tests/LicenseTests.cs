/*
 * LicenseClient against the licence server's stand-in, and the rules that its texts and price
 * rest on.
 */
using System;using System.Collections.Generic;using System.IO;using Xunit;
/// <summary>
/// Sets LicenseClient.Last directly to built server replies and checks the Description and Active
/// derived from them. It checks the price on either side of a cutoff instant. It also exercises
/// Status, Payment, CheckPayment, Recover and the pending-job sync, inspecting the files they leave
/// in Common.StateDir.
/// </summary>
public class LicenseTests{
 /// <summary>
 /// Builds a reply with the keys the client reads; price_minor 299000 in minor units is 2990 whole
 /// units, the price shown in the main-window test.
 /// </summary>
 static Dictionary<string,object> Reply(string entitlement,int trial)=>new Dictionary<string,object>{{"entitlement",entitlement},{"trial_remaining",trial},{"price_minor",299000},{"payments_enabled",true}};
 [Fact] public void DescriptionFollowsTheReply(){
  // A null Last means no reply is held, so the description asks for an internet connection and the
  // licence counts as inactive.
  LicenseClient.Last=null;Assert.Equal("Подключитесь к интернету для проверки лицензии",LicenseClient.Description);Assert.False(LicenseClient.Active);
  LicenseClient.Last=Reply("active",0);Assert.Equal("Бессрочная лицензия активна · записи без ограничений",LicenseClient.Description);Assert.True(LicenseClient.Active);
  LicenseClient.Last=Reply("suspended",2);Assert.Equal("Лицензия остановлена · Пробных расшифровок: 2",LicenseClient.Description);Assert.False(LicenseClient.Active);
  LicenseClient.Last=Reply("none",0);Assert.Equal("Для следующей записи нужна лицензия",LicenseClient.Description);
 }
 [Fact] public void PriceChangesAtTheCutoff(){
  // The first instant is 20:59:59 UTC, one second before the second one, so the price switches
  // exactly at the later instant.
  Assert.Equal(299000,LicenseClient.PriceAt(new DateTimeOffset(2026,12,31,23,59,59,TimeSpan.FromHours(3))));
  Assert.Equal(699000,LicenseClient.PriceAt(new DateTimeOffset(2026,12,31,21,0,0,TimeSpan.Zero)));
 }
 [Fact] public void PaymentKeepsTheOrderAndCheckReadsItUnpaid(){
  LicenseClient.Status();string url=LicenseClient.Payment("buyer@example.com");
  Assert.StartsWith("https://",url);Assert.True(File.Exists(Path.Combine(Common.StateDir,"server-order.dat")));
  // Clearing Last first means the description comes only from what CheckPayment fetches, and the
  // unpaid order leaves the licence inactive.
  LicenseClient.Last=null;LicenseClient.CheckPayment();Assert.False(LicenseClient.Active);Assert.Equal("Для следующей записи нужна лицензия",LicenseClient.Description);
 }
 [Fact] public void RecoverThrowsTheRefusal(){
  Assert.Equal("Код восстановления не подходит.",Assert.Throws<InvalidOperationException>(()=>LicenseClient.Recover("ABC-123")).Message);
 }
 [Fact] public void SyncPendingClearsAJobTheServerDoesNotName(){
  // The random job id is one the server cannot name, so syncing should delete the pending file
  // instead of keeping it.
  LicenseClient.Pending(Guid.NewGuid().ToString("N"),true);LicenseClient.SyncPending();Assert.False(File.Exists(Path.Combine(Common.StateDir,"server-pending.dat")));
 }
}
