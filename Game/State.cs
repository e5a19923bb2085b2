/// <summary>購入、初期化ステータス.</summary>
public enum State
{
	None = 0,
	Error = 1,
	Maintenance = 2,
	/// <summary>
	/// Init, Purchase, VerifyReceipt and RestoreTransactions each have a base, a Wait and a
	/// Complete value, numbered consecutively.
	/// </summary>
	Init = 3,
	InitWait = 4,
	InitComplete = 5,
	Purchase = 6,
	PurchaseWait = 7,
	PurchaseComplete = 8,
	VerifyReceipt = 9,
	VerifyReceiptWait = 10,
	VerifyReceiptComplete = 11,
	RestoreTransactions = 12,
	RestoreTransactionsWait = 13,
	RestoreTransactionsComplete = 14,
	PurchaseAlready = 15,
}
