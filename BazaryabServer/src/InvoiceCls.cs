/*
 * Saves sales orders (FactorsList) to the customer database through stored procedures. For each
 * order, a check procedure looks up an invoice by external timestamp and visitor. When none
 * exists, STP_D_NewInvoice creates the header and returns its ID, and STP_D_NewInvoiceDetail then
 * adds each line. AllIsOK compares the stored row count, quantity, timestamp and fee with the
 * client's figures, and RollBack deletes the header whose ID is held in InsertedInvoiceNo. The
 * header method writes Ifexists, which the caller reads right after the await, so those two steps
 * must stay in that order. The result is a JSON list pairing client order IDs with server IDs, or
 * null after an exception.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Data;
using static SolrirexEntity;
using static Bazaryab_Server.PublicFeilds;
using Newtonsoft.Json;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    /// <summary>
    /// Saves sales orders and their lines through stored procedures. It verifies each saved order
    /// against the client's totals and deletes orders that fail. State is kept in thread-static
    /// fields: a request runs on one thread from start to end, so overlapping calls keep their own.
    /// </summary>
    class InvoiceCls
    {
        /// <summary>
        /// ID of a header created in this pass; it stays 0 for orders already stored, so RollBack
        /// then passes 0.
        /// </summary>
        [ThreadStatic] static int InsertedInvoiceNo;
        /// <summary>
        /// Existing invoice ID found by the check, or 0; written by the header method and read by
        /// the caller.
        /// </summary>
        [ThreadStatic] static int Ifexists;

        /// <summary>
        /// Returns a JSON list of FactorsListResult, or null on any exception; FactorType and
        /// VisitorSyscode are passed to every header.
        /// </summary>
        public static async Task<string> Insert_Factor_For_Dastyar(SolrirexEntity.FactorsList Factor, int FactorType, int VisitorSyscode)
        {
            // Cleared so a RollBack in the catch cannot act on an ID from an earlier call on this
            // thread.
            InsertedInvoiceNo = 0;
            try
            {
                List<FactorsListResult> FactorsListResult = new List<FactorsListResult>();
                bool ErrorInFactorDetails = false;
                for (int i = 0; i < Factor.FactorMaster.Count(); i++)
                {
                    ErrorInFactorDetails = false;
                    // Reset for each order, so a later failure only ever deletes the current
                    // order's header.
                    InsertedInvoiceNo = 0;
                    // Only a header created by this call goes into the field that RollBack
                    // deletes; an order already stored is never deleted.
                    int Last_InvoiceSerialNo = await Insert_OrderIntoAccountingSys_For_Dastyar(
                        Factor.FactorMaster[i].orderCustomerName_key.Trim(), Factor.FactorMaster[i].orderCustomerID_key,
                        Factor.FactorMaster[i].orderID_key, Factor.FactorMaster[i].orderDescription_key.Trim(),
                        Factor.FactorMaster[i].orderDate_key, FactorType, VisitorSyscode, Factor.FactorMaster[i].signature,
                        Factor.FactorMaster[i].orderPayType_key.Trim(), Factor.FactorMaster[i].RowsCount,
                        Factor.FactorMaster[i].DetailsCount, Factor.FactorMaster[i].TotalFee,
                        Factor.FactorMaster[i].ExtDateTime);
                    if (Ifexists == 0) InsertedInvoiceNo = Last_InvoiceSerialNo;

                    // Lines are added only to a header created in this pass; an existing order
                    // skips them and goes straight to AllIsOK.
                    if (Last_InvoiceSerialNo > 0 && Ifexists == 0)
                    {
                        // Lines are numbered from one through j + 1, in client order.
                        for (int j = 0; j < Factor.FactorMaster[i].FactorDetails.Count(); j++)
                        {
                            // Success means the detail procedure reported at least one affected
                            // row; the price is passed as text and UserPrice as "0".
                            if (await Insert_OrderDetailsIntoAccountingSys_For_Dastyar(
                                Factor.FactorMaster[i].FactorDetails[j].productID_key,
                                Factor.FactorMaster[i].FactorDetails[j].productDescription_key.Trim(),
                                Factor.FactorMaster[i].FactorDetails[j].productCount_key,
                                Convert.ToString(Factor.FactorMaster[i].FactorDetails[j].productPrice_key),
                                Factor.FactorMaster[i].FactorDetails[j].productUnit_key,
                                Factor.FactorMaster[i].FactorDetails[j].productUnitRate,
                                Factor.FactorMaster[i].FactorDetails[j].productDiscountPercentage_key,
                                "0", Last_InvoiceSerialNo, j + 1,
                                Factor.FactorMaster[i].FactorDetails[j].HasOffer_key,
                                PublicMethods.GetVisitorPercent(VisitorSyscode),
                                Factor.FactorMaster[i].FactorDetails[j].productOffer_key,
                                VisitorSyscode,
                                Factor.FactorMaster[i].FactorDetails[j].productTaxPercentage_key,
                                Factor.FactorMaster[i].FactorDetails[j].Term,
                                Factor.FactorMaster[i].FactorDetails[j].Count,
                                Factor.FactorMaster[i].FactorDetails[j].width,
                                Factor.FactorMaster[i].FactorDetails[j].length) > 0)
                            {

                                // Progress message, replaced by the next one.
                                ErrorOnException = " جزئیات صورتحساب شماره" + Convert.ToString(Factor.FactorMaster[i].orderID_key) + "با شناسه محصول " +
                                Convert.ToString(Factor.FactorMaster[i].FactorDetails[j].productID_key) + " در سیستم مالی ثبت شد.";
                            }
                            else
                            {
                                ErrorInFactorDetails = true;
                                ErrorOnException = " خطا: جزئیات صورتحساب شماره" + Convert.ToString(Factor.FactorMaster[i].orderID_key) + "با شناسه محصول " +
                                Convert.ToString(Factor.FactorMaster[i].FactorDetails[j].productID_key) + " در سیستم مالی ثبت نشد.";
                                // The header is deleted before the throw; the outer catch then
                                // calls RollBack again with the same ID and returns null, although
                                // orders saved earlier in the list stay in the database.
                                RollBack();
                                throw new InvalidOperationException("خطا در ثبت جزیبات فاکتور!");
                            }
                        }
                    }
                    else if (Last_InvoiceSerialNo == -1 || Last_InvoiceSerialNo == 0)
                    {
                        ErrorInFactorDetails = true;
                        ErrorOnException = "خطا در ثبت سفارش شماره " + Convert.ToString(Factor.FactorMaster[i].orderID_key);
                    }

                    // Runs for every order, new or existing, against the ID the header method
                    // returned.
                    if (!AllIsOK(Last_InvoiceSerialNo, Factor.FactorMaster[i].RowsCount, Factor.FactorMaster[i].DetailsCount
                        , Factor.FactorMaster[i].TotalFee, Factor.FactorMaster[i].ExtDateTime))
                    {
                        // For an existing order InsertedInvoiceNo is 0, so the stored invoice is
                        // not targeted.
                        RollBack();
                        ErrorInFactorDetails = true;
                    }

                    // Only orders that pass every step appear in the reply; failed ones are left
                    // out and the loop carries on.
                    if (!ErrorInFactorDetails)
                    {
                        FactorsListResult FactorsListRes = new SolrirexEntity.FactorsListResult();
                        FactorsListRes.Internal_orderID_key = Factor.FactorMaster[i].orderID_key;
                        // For an existing order this is the ID found by the check, so a resent
                        // order maps to the same invoice.
                        FactorsListRes.Main_orderID_key = Last_InvoiceSerialNo;
                        FactorsListResult.Add(FactorsListRes);
                        ErrorOnException = "صورتحساب به شماره " + Convert.ToString(FactorsListRes.Main_orderID_key) + " در سیستم مالی ثبت شد.";
                    }
                }
                ErrorOnException = "پایان فرآیند ثبت صورتحساب. ";
                // An empty FactorMaster gives "[]".
                return JsonConvert.SerializeObject(FactorsListResult);

            }
            catch (Exception e)
            {
                // Deletes the header of the order in progress, if this pass created one.
                RollBack();
                new Logger(e.Message, Logger.LogTypes.InsertInvoiceDetail);
                ErrorOnException = e.Message;
                // Null, unlike the visit handler, which uses the text "NULL".
                return null;
            }
        }

        #region Support

        /// <summary>
        /// Returns the new header ID, the existing invoice ID when the check finds one, or -1 when
        /// the insert throws. The check runs before the try, so an exception there reaches the
        /// caller's catch.
        /// </summary>
        private static async Task<int> Insert_OrderIntoAccountingSys_For_Dastyar(string CustomerName, int CustomerID, int OrderNumber,
                string Comment, string InvoiceDate, int FactorType, int VisitorSyscode, string SignatureImage, string OrderPayType,
                int RowsCount, decimal DetailsCount, decimal TotalFee, DateTime ExtDateTime)
        {

            // The check procedure receives the external timestamp and visitor code as name/value
            // pairs.
            MySqlCommand CommandCheck = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_CheckInvoiceExists", CommandType.StoredProcedure);
            CommandCheck.Parameters("@ExtSysDate", ExtDateTime, "@VisitorSysCode", VisitorSyscode);
            var TmpIfExists = CommandCheck.ExecuteScalar();
            // DBNull is mapped to null because Convert.ToInt32(null) returns 0, while
            // Convert.ToInt32(DBNull.Value) throws InvalidCastException.
            TmpIfExists = TmpIfExists == DBNull.Value ? null : TmpIfExists;
            Ifexists = Convert.ToInt32(TmpIfExists);
            
            if (Ifexists == 0)
            {
                try
                {
                    using (SqlConnection CON = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                    {
                        // Named-argument EXEC; the procedure's new ID comes back through the @ID
                        // output parameter.
                        var fsql = @"EXEC	[dbo].[STP_D_NewInvoice] @CustomerName = @CusName, @FK_AccountSysCode = @CusID, @Comment = @Comment, @InvoiceDate = @PDate, @InvoiceNo = @OrderNo, @Type = @Type,	@VisitorSyscode = @VisitorSyscode, @Signature = @SignatureImage, @OrderPayType = @OrderPayTyp,@ExtSysDate = @ExternalSysDate,  @ID = @ID OUTPUT";
                        CON.Open();
                        using (var command = new SqlCommand(fsql, CON))
                        {
                            #region Add_Inputs

                            // An empty name is sent as NULL; a null name would not match "" and
                            // goes through the else branch.
                            if (CustomerName == "")
                            {
                                command.Parameters.Add("@CusName", System.DBNull.Value);
                            }
                            else
                            {
                                command.Parameters.Add("@CusName", System.Data.SqlDbType.NVarChar, 300).Value = CustomerName;
                            }

                            // Customer ID 0 is sent as NULL instead of a zero foreign key.
                            if (CustomerID == 0)
                            {
                                command.Parameters.Add("@CusID", System.DBNull.Value);
                            }
                            else
                            {
                                command.Parameters.Add("@CusID", System.Data.SqlDbType.Int).Value = CustomerID;
                            }

                            command.Parameters.Add("@Comment", System.Data.SqlDbType.NVarChar, 300).Value = Comment;
                            // The date is sent as a fixed 10-character string.
                            command.Parameters.Add("@PDate", System.Data.SqlDbType.Char, 10).Value = InvoiceDate;
                            command.Parameters.Add("@OrderNo", System.Data.SqlDbType.Int).Value = OrderNumber;
                            command.Parameters.Add("@Type", System.Data.SqlDbType.Int).Value = FactorType;
                            command.Parameters.Add("@VisitorSyscode", System.Data.SqlDbType.Int).Value = VisitorSyscode;

                            // Convert.FromBase64String("") returns an empty byte array, so a
                            // missing or default signature is stored as zero bytes, not NULL.
                            if (string.IsNullOrEmpty(SignatureImage) || SignatureImage == AppVar.DefaultImage)
                            {
                                command.Parameters.Add("@SignatureImage", System.Data.SqlDbType.Image).Value = Convert.FromBase64String("");
                            }
                            else
                            {
                                // Text that is not valid Base64 throws FormatException, and the
                                // catch returns -1.
                                command.Parameters.Add("@SignatureImage", System.Data.SqlDbType.Image).Value = Convert.FromBase64String(SignatureImage);
                            }

                            command.Parameters.Add("@OrderPayTyp", System.Data.SqlDbType.NVarChar, 100).Value = OrderPayType;

                            command.Parameters.Add("@ExternalSysDate", System.Data.SqlDbType.DateTime).Value = ExtDateTime;

                            command.Parameters.Add("@ID", System.Data.SqlDbType.Int).Direction = System.Data.ParameterDirection.Output;
                            #endregion

                            command.ExecuteNonQuery();
                            // Read after ExecuteNonQuery; a DBNull output would throw
                            // InvalidCastException here and also end as -1.
                            return Convert.ToInt32(command.Parameters["@ID"].Value);
                        }
                    }
                }
                catch (Exception e)
                {
                    ErrorOnException = e.Message;
                    // -1 makes the caller flag the order as failed.
                    return -1;
                }
            }
            return Ifexists;

        }

        /// <summary>
        /// Returns the affected-row count from ExecuteNonQuery, or -1 on any exception; the caller
        /// treats anything not above 0 as failure.
        /// </summary>
        private static async Task<int> Insert_OrderDetailsIntoAccountingSys_For_Dastyar(int GoodSysCode, string Comment, float Quantity, string Fee,
                string Unit, int UnitRate, float DiscountPercent, string UserPrice, int FK_InvoiceSysCode, int rowNo,
                bool HasOffer, float VisitorPercent, float Offer, int VisitorSysCode, float TaxPer,
                string Term = "", float Count = 0, float Width = 0, float Length = 0)
        {

            try
            {

                using (SqlConnection invoiceDetailsConnection = new SqlConnection(PublicFeilds.connetionString_CustomerDB))
                {
                    string invoiceDetailsQuery = "EXEC [dbo].[STP_D_NewInvoiceDetail] @GoodSysCode = @GoodSysCode_," +
                         "@Comment = @Comment_,@Quantity = @Quantity_,@Fee = @Fee_," +
                        "@Unit = @Unit_,@UnitRate = @UnitRate_,@UserPrice = @UserPrice_," +
                        "@SerialNo = NULL,@Size = NULL,@Color = NULL,@WareHouse = NULL," +
                        "@FK_InvoiceSysCode = @FK_InvoiceSysCode_,@DiscountPercent = @DiscountPercent_," +
                        "@term = @Term_ ,@rowNo = @rowNo_,@IgnoreAvailability = NULL,@invoiceType = NULL," +
                        "@IgnorLowPrice = NULL,@Cost1 = 0,@Cost2 = 0,@TaxPer = @TaxPer_,@Count = @Count_ ," +
                        "@Width = @Width_ ,@Length = @Length_ ,@BatchNo = NULL,@HasOffer = @HasOffer_," +
                        "@VisitorPercent = @VisitorPercent_,@Parameter1 = NULL,@Parameter2 = NULL,@Parameter3 = NULL," +
                        "@Offer = @Offer_, @VisitorSysCode = @VisitorSysCode_";
                    invoiceDetailsConnection.Open();
                    using (var invoiceDetailsCommand = new SqlCommand(invoiceDetailsQuery, invoiceDetailsConnection))
                    {
                        #region AddParameters
                        invoiceDetailsCommand.Parameters.Add("@GoodSysCode_", SqlDbType.Int).Value = GoodSysCode;
                        invoiceDetailsCommand.Parameters.Add("@Comment_", SqlDbType.NVarChar, 300).Value = Comment;
                        invoiceDetailsCommand.Parameters.Add("@Quantity_", SqlDbType.Float).Value = Quantity;
                        // Fee is parsed with the current culture, so the decimal separator must
                        // match the server's culture.
                        invoiceDetailsCommand.Parameters.Add("@Fee_", SqlDbType.Money).Value = Convert.ToDecimal(Fee);
                        invoiceDetailsCommand.Parameters.Add("@Unit_", SqlDbType.NVarChar, 100).Value = PublicMethods.NullFilter(Unit, "");
                        invoiceDetailsCommand.Parameters.Add("@UnitRate_", SqlDbType.Int).Value = UnitRate;
                        invoiceDetailsCommand.Parameters.Add("@UserPrice_", SqlDbType.Money).Value = Convert.ToDecimal(UserPrice);
                        invoiceDetailsCommand.Parameters.Add("@FK_InvoiceSysCode_", SqlDbType.Int).Value = FK_InvoiceSysCode;
                        invoiceDetailsCommand.Parameters.Add("@rowNo_", SqlDbType.Int).Value = rowNo;
                        // Percentages are sent as fractions: 15 becomes 0.15.
                        invoiceDetailsCommand.Parameters.Add("@DiscountPercent_", SqlDbType.Float).Value = DiscountPercent/ 100f;
                        // Tax follows the same rule: 9 becomes 0.09.
                        invoiceDetailsCommand.Parameters.Add("@TaxPer_", SqlDbType.Float).Value = TaxPer/ 100f ;
                        invoiceDetailsCommand.Parameters.Add("@HasOffer_", SqlDbType.Bit).Value = HasOffer;
                        invoiceDetailsCommand.Parameters.Add("@VisitorPercent_", SqlDbType.Float).Value = VisitorPercent;
                        invoiceDetailsCommand.Parameters.Add("@Offer_", SqlDbType.Float).Value = Offer;
                        invoiceDetailsCommand.Parameters.Add("@VisitorSysCode_", SqlDbType.Int).Value = VisitorSysCode;
                        // Term goes through NullFilter with "0" as the fallback.
                        invoiceDetailsCommand.Parameters.Add("@Term_", SqlDbType.NVarChar, 1000).Value = PublicMethods.NullFilter(Term , "0");
                        invoiceDetailsCommand.Parameters.Add("@Count_", SqlDbType.Float).Value = Count;
                        invoiceDetailsCommand.Parameters.Add("@Width_", SqlDbType.Float).Value = Width;
                        invoiceDetailsCommand.Parameters.Add("@Length_", SqlDbType.Float).Value = Length;
                        #endregion
                        return invoiceDetailsCommand.ExecuteNonQuery();
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorOnException = ex.Message;
                // The log line is the invoice ID, product code and message joined by "~".
                new Logger(FK_InvoiceSysCode + "~" + GoodSysCode + "~" + ex.Message, Logger.LogTypes.InsertInvoiceDetail);
                return -1;
            }
        }


        /// <summary>
        /// Valid only when exactly one invoice row exists and the timestamp (rounded as SQL Server's
        /// datetime stores it), line count and quantity sum match exactly. TotalFee is compared in
        /// rounded hundreds, so 12,340 and 12,349 both give 123.
        /// </summary>
        public static bool AllIsOK(int InvoiceSysCode, int RowsCount, decimal RowsQuantity, decimal TotalFee, DateTime ExtDateTime)
        {
            int _rowsCount; decimal _rowsQuantity, _totalFee; DateTime _extDateTime;

            MySqlCommand SelectCommand = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_InvoiceInfo", CommandType.StoredProcedure);
            SelectCommand.Parameters("@InvoiceSysCode", InvoiceSysCode);
            System.Data.DataTable Datatable = SelectCommand.ExecuteReader();

            if (Datatable.Rows.Count == 1)
            {
                _rowsCount = Convert.ToInt32(Datatable.Rows[0]["RowsCount"]);
                _rowsQuantity = Convert.ToDecimal(Datatable.Rows[0]["RowsQuantity"]);
                _extDateTime = Convert.ToDateTime(Datatable.Rows[0]["ExtSysDate"]);
                _totalFee = Convert.ToDecimal(Datatable.Rows[0]["TotalFee"]);

                // SqlDateTime rounds to 1/300 second, so 12:00:00.001 becomes 12:00:00.000 before
                // the comparison. Math.Round uses banker's rounding: 12,350 gives 123.5, which
                // rounds to 124, and 12,250 gives 122.5, which rounds to 122.
                if (new System.Data.SqlTypes.SqlDateTime(ExtDateTime).Value == _extDateTime && _rowsCount == RowsCount && _rowsQuantity == RowsQuantity
                    &&  Math.Round(_totalFee / 100) == Math.Round(TotalFee / 100))
                   
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            // No row, or more than one, counts as a failed check.
            return false;
        }

        /// <summary>
        /// Calls STP_D_DeleteInvoice with the thread-static InsertedInvoiceNo, so it always acts on
        /// the header of the current order.
        /// </summary>
        static void RollBack()
        {
            MySqlCommand RollBackCommand = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_DeleteInvoice", CommandType.StoredProcedure);
            RollBackCommand.Parameters("@InvoiceSerialNo", InsertedInvoiceNo);
            RollBackCommand.ExecuteNonQuery();
        }

        #endregion



    }
}
