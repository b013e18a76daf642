/*
 * Takes a batch of vouchers held in Doc and writes each one to the customer database. For each
 * voucher it writes a header first, then the header's detail rows, and for some accounts an extra
 * bank-number or received-cheque row keyed by the detail's code. Insert drives the loop, and each
 * of the other methods runs one database command. InsertHeader and InsertDocDetils exchange data
 * with Insert through the Ifexists and _LastDocCode fields as well as through arguments, so Insert
 * must set _LastDocCode after each header and before that header's details. Progress and errors go
 * to the shared PublicFeilds.ErrorOnException text, and the caller gets a JSON array that pairs
 * each stored voucher's client id with its database code.
 */
using Newtonsoft.Json;
using static SolrirexEntity;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading.Tasks;

namespace Bazaryab_Server
{
    internal class DocCls
    {
        /// <summary>
        /// Input batch. Insert reads Doc.DocMaster and each master's DocDetails, and calls Trim on
        /// DocDate and Comment, so neither of those may be null.
        /// </summary>
        public DocList Doc;
        public int VisitorSysCode;
        public int _LastDocCode;
        /// <summary>
        /// Written by InsertHeader on every call. It holds the existing voucher's SysCode when one
        /// with the same SysDate and NumCode already exists, and 0 otherwise.
        /// </summary>
        public int Ifexists;

        /// <summary>
        /// Handles the masters in order and stops at the first thrown error. Vouchers stored before
        /// that error stay stored, but the method then returns null instead of the list, and the
        /// reason is left in ErrorOnException.
        /// </summary>
        public async Task<string> Insert()
        {
            try
            {
                List<DocsListResult> DocsListResults = new List<DocsListResult>();

                bool ErrorInDocDetails = false;
                for (int iDocMast = 0; iDocMast < Doc.DocMaster.Count(); iDocMast++)
                {
                    ErrorInDocDetails = false;
                    int LastDocCode = await InsertHeader(Doc.DocMaster[iDocMast].DocDate.Trim(), Doc.DocMaster[iDocMast].Comment.Trim(), Doc.DocMaster[iDocMast].DocInternalId, Doc.DocMaster[iDocMast].SysDate);

                    // Must be set before the detail loop, because InsertDocDetils reads this field
                    // rather than taking the header code as an argument.
                    _LastDocCode = LastDocCode;

                    // A duplicate voucher (Ifexists nonzero) skips its details. Because
                    // ErrorInDocDetails stays false, it is still listed below with the existing
                    // code. For example, resending internal id 7 that is already stored as 120
                    // yields {InternalID 7, MainDocID 120} and adds no rows.
                    if (LastDocCode > 0 && Ifexists == 0)
                    {

                        for (int iDocDet = 0; iDocDet < Doc.DocMaster[iDocMast].DocDetails.Count(); iDocDet++)
                        {
                            int docDetailCode = await InsertDocDetils(Doc.DocMaster[iDocMast].DocDetails[iDocDet].Fk_AccountSyscode, Doc.DocMaster[iDocMast].DocDetails[iDocDet].AmmountIN, Doc.DocMaster[iDocMast].DocDetails[iDocDet].AmmountOUT, Doc.DocMaster[iDocMast].DocDetails[iDocDet].UserRowNo, Doc.DocMaster[iDocMast].DocDetails[iDocDet].SndFk_AccountSyscode, Doc.DocMaster[iDocMast].DocDetails[iDocDet].Comment);
                            // Zero counts as a stored row. Only the -1 from InsertDocDetils's
                            // catch is treated as an error.
                            if (docDetailCode >= 0)
                            {
                                int accountCode0 = PublicMethods.GetAccountCode0(Doc.DocMaster[iDocMast].DocDetails[iDocDet].Fk_AccountSyscode);
                                // Only accounts whose code0 is 4 or 9 get an extra row keyed by
                                // the detail code. Any other value adds nothing.
                                switch (accountCode0)
                                {
                                    case 4://شماره حساب بانک
                                        await InsertBankNo(docDetailCode, Doc.DocMaster[iDocMast].DocDetails[iDocDet].BankNumber);
                                        break;
                                    case 9://چک های دریافتی
                                        await InserChequeGetDetail(docDetailCode, Doc.DocMaster[iDocMast].DocDetails[iDocDet]);
                                        break;
                                }
                            }
                            else
                            {
                                ErrorInDocDetails = true;
                                PublicFeilds.ErrorOnException = " خطا: جزئیات صورتحساب شماره" + "Error201";
                                //حذف هدر سند به دلیل عدم ثبت جزئیات
                                SqlConnection conn = new System.Data.SqlClient.SqlConnection(PublicFeilds.connetionString_CustomerDB);
                                // The header is deleted over a separate connection before the
                                // throw, so a voucher whose detail fails has its header removed.
                                // The throw then lands in Insert's catch and ends the whole batch.
                                SqlCommand command = new SqlCommand("Delete from TBL_Vouchers where SysCode = @InvNo", conn);
                                command.Parameters.AddWithValue("@InvNo", LastDocCode);
                                conn.Open();
                                command.ExecuteNonQuery();
                                conn.Close();
                                throw new InvalidOperationException("خطا در ثبت جزیبات فاکتور!");
                            }
                        }
                    }
                    else if (LastDocCode == -1 || LastDocCode == 0)
                    {
                        // -1 comes from InsertHeader's catch and 0 from a procedure that returned
                        // 0. Such a voucher is left out of the list, and the loop goes on to the
                        // next one.
                        ErrorInDocDetails = true;
                        PublicFeilds.ErrorOnException = "Error202";
                    }

                    if (!ErrorInDocDetails)
                    {
                        var DocsListResult = new DocsListResult();
                        DocsListResult.InternalID = Doc.DocMaster[iDocMast].DocInternalId;
                        DocsListResult.MainDocID = LastDocCode;
                        DocsListResults.Add(DocsListResult);
                        PublicFeilds.ErrorOnException = "OK201";
                    }
                }
                // This overwrites the per-voucher codes, so after a full run ErrorOnException
                // holds only this closing message.
                PublicFeilds.ErrorOnException = "پایان فرآیند ثبت صورتحساب. ";
                return JsonConvert.SerializeObject(DocsListResults);

            }
            catch (Exception EX)
            {
                PublicFeilds.ErrorOnException = EX.Message;
                return null;
            }

        }
        /// <summary>
        /// Looks up SysDate and NumCode first; on a match it returns the existing code and runs no
        /// procedure. The check sits outside the try, so if it fails the error reaches Insert's
        /// catch instead of producing -1.
        /// </summary>
        async Task<int> InsertHeader(string Date, string Comment, int DocNo, DateTime SysDate)
        {
            MySqlCommand checkCmd = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "if Exists (select SysCode  from TBL_Vouchers Where SysDate = @SysDate AND NumCode=@Num )  select SysCode  from TBL_Vouchers Where SysDate = @SysDate AND NumCode=@Num else select 0", System.Data.CommandType.Text);
            checkCmd.Parameters("@SysDate", SysDate, "@Num", DocNo);
            Ifexists = Convert.ToInt32(checkCmd.ExecuteScalar());
            if (Ifexists != 0)
            {
                return Ifexists;
            }

            try
            {
                MySqlCommand cmd = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_NewVoucherHeader", System.Data.CommandType.StoredProcedure);
                cmd.Parameters("DocDate", Date, "Comment", Comment, "NumCode", DocNo, "SysDate", SysDate);
                // The new SysCode comes back as the procedure's return value and is read after
                // ExecuteScalar.
                cmd.Parameter("SysCode", 0, System.Data.ParameterDirection.ReturnValue);
                cmd.ExecuteScalar();
                return Convert.ToInt32(cmd.Parameter("SysCode"));

            }
            catch (Exception EX)
            {
                PublicFeilds.ErrorOnException = EX.Message;
                return -1;
            }
        }
        async Task<int> InsertDocDetils(int AccountSysCode, decimal AmmountIN, decimal AmmountOut, int RowNo, int Snd_FkAccountSysCode, string Comment)
        {
            try
            {
                MySqlCommand cmd = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_D_NewVoucherRow", System.Data.CommandType.StoredProcedure);
                cmd.Parameters("@DocSysCode", _LastDocCode, "AmountIn", AmmountIN, "@AmountOut", AmmountOut, "Comment", Comment, "Account", AccountSysCode, "SeccondAccount", Snd_FkAccountSysCode);
                cmd.Parameter("SysCode", 0, System.Data.ParameterDirection.ReturnValue);
                cmd.ExecuteScalar();
                return Convert.ToInt32(cmd.Parameter("SysCode"));

            }
            catch (Exception EX)
            {
                PublicFeilds.ErrorOnException = EX.Message;
                return -1;
            }
        }
        /// <summary>
        /// Errors are rethrown, so they end Insert's batch through Insert's catch.
        /// </summary>
        static async Task InsertBankNo(int DocDetailCode, decimal Number)
        {
            try
            {
                MySqlCommand cmd = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "INSERT INTO [dbo].[TBL_BnkDets] ([Fk_DocDetailsyscode],[Number]) VALUES (@DocDetailCode ,@Number)", System.Data.CommandType.Text);
                cmd.Parameters("@DocDetailCode", DocDetailCode, "@Number", Number);
                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Errors are rethrown, so a failed cheque row ends Insert's batch through Insert's catch.
        /// </summary>
        static async Task InserChequeGetDetail(int DocDetailCode, DocDetails docDetails)
        {
            try
            {
                MySqlCommand cmd = new MySqlCommand(PublicFeilds.connetionString_CustomerDB, "STP_NewChequeGet", System.Data.CommandType.StoredProcedure);
                // Belongto receives the detail's second account code.
                cmd.Parameters("@DocDetailCode", DocDetailCode, "@SerialNo", docDetails.CheckSerialNo, "@comment", docDetails.CheckComment, "BankName", docDetails.BankName, "CheckDate", docDetails.CheckDate, "Belongto", docDetails.SndFk_AccountSyscode, "@CustomCheckNo", docDetails.CustomCheckNo, "ACCNo", docDetails.AccNo);

                cmd.ExecuteNonQuery();
            }
            catch (Exception)
            {
                throw;
            }

        }

    }
}
