/*
 * Declares the data shapes carried as JSON between this server and the phone: every nested type
 * holds only public fields or auto-properties and has no behaviour of its own. Batches use a
 * wrapper holding one array, so a FactorsList carries FactorMaster rows that each own a
 * FactorDetails array, and DocList, VisitsList and NewCustomers follow the same one-array pattern.
 * The types ending in Result each pair an internal identifier with a main identifier.
 * Configuration appears both as one flat ConfigData and as a split into ConfigDataMaster and
 * ConfigDataDetail. Apart from five strings in DocDetails, no field starts with anything but the
 * language default.
 */
using System;

/// <summary>
/// Container only: the nested types carry the data and are used as SolrirexEntity.Product and so
/// on. Json.NET reads and writes public fields by name, so renaming any field below changes the
/// JSON key sent to or expected from the phone.
/// </summary>
public class SolrirexEntity
{
    /// <summary>
    /// Explicit parameterless constructor, the same in effect as the one C# would generate; the
    /// outer class holds no fields, so an instance of it carries no data.
    /// </summary>
    public SolrirexEntity() { }
    /// <summary>
    /// mojoodieforoush and mojoodiekala are strings while the gheymat fields are floats, so a
    /// reader treating them as numbers has to parse them first.
    /// </summary>
    public class Product
    {
        public int accountsyscode;
        public string accountname;
        public string barcode;
        public string description;
        public string vahedeforoush1;
        public string vahedeforoush2;
        public string vahedeforoush3;
        public int tedaddarbaste;
        public bool state;
        /// <summary>
        /// A float keeps about seven significant digits, so larger values lose their lowest digits:
        /// 123456789 stored here becomes 123456792.
        /// </summary>
        public float gheymat1;
        public float gheymat2;
        public float gheymat3;
        public float gheymat4;
        public float gheymat5;
        public float discontPer;
        public float gheymatmasraf;
        public int groupID1;
        public int groupID2;
        public int groupID3;
        public int groupID4;
        public float vaznenakhales;
        public float taxPer;
        public string image1;
        public string image2;
        public string vahedemabna;
        public string vahedekharid;
        public string mojoodieforoush;
        public string mojoodiekala;
        public float hajm;
        public float omgh;
        public float arz;
        public float ertefa;
        public int ThirdUnitRate;
        public string code;

    }
    /// <summary>
    /// The HTML fragments are held as plain strings, with no escaping or validation in this type.
    /// </summary>
    public class InvoiceHtml
    {
        public int Id;
        public string DesignName;
        public string HeaderHtml;
        public string DetailHtml;
    }
    /// <summary>
    /// Every field, Lat, Long and Speed included, is a string, so coordinates travel as text;
    /// compare latlong, which uses float, and Customer, which uses double.
    /// </summary>
    public class GpsPoints
    {
        public string Idx;
        public string Lat;
        public string Long;
        public string Date;
        public string Speed;

    }
    /// <summary>
    /// CreditLimit is decimal here but int in NewCustomerItems, so copying it across needs an
    /// explicit cast that drops the fraction, e.g. 1500.75m becomes 1500.
    /// </summary>
    public class Accounts
    {
        public int FK_AccountSysCode0;
        public int AccountSysCode;
        public string Title;
        public bool BedehkarOnly;
        public decimal CreditLimit;

    }
    /// <summary>
    /// Numeric types are mixed: mandehesab is decimal, metraj, cuslat and cuslong are double,
    /// saghfeetebar and mizanesarmaye are int, and state, etebarstate and javazstate are strings
    /// while blacklist is a bool.
    /// </summary>
    public class Customer
    {
        public int accountsyscode;
        public string accountname;
        public string managername;
        public string sex;
        public int customergroupid;
        public string customergroupname;
        public int visitroutid;
        public string visitroutname;
        public int visitorid;
        public string visitorname;
        public string codeeghtesadi;
        public string shenasemeli;
        public string description;
        public string noemalekiat;
        public double metraj;
        public string activity;
        public string state;
        public string etebarstate;
        public string ejbarisaghfeetebar;
        public int mizanesarmaye;
        public string javazstate;
        public decimal mandehesab;
        public int saghfeetebar;
        public string cusostan;
        public string cusshahr;
        public string cuscodeposti;
        public string cusaddress;
        public double cuslat;
        public double cuslong;
        public string cuspishcodetel;
        public string custel;
        public string cusfax;
        public string cusmobile;
        public string cusemail;
        public string cuswebsite;
        public string cussignature;
        public bool blacklist;
        public int SalePriceNo;
    }
    /// <summary>
    /// Has the same amount fields as DocDetails plus Syscode, Title and DocDate; the amounts are
    /// decimal, so sums of AmmountIN and AmmountOUT stay exact in base ten.
    /// </summary>
    public class CustomersDetails
    {
        public int Syscode;
        public int Fk_docSysCode;
        public int Fk_AccountSyscode;
        public decimal AmmountIN;
        public decimal AmmountOUT;
        public int SndFk_AccountSyscode;
        public string Comment;
        public string Title;
        public string DocDate;

    }
    public class CustomersGroup
    {
        public int GroupId;
        public string GroupName;

    }
    public class VisitRoute
    {
        public int syscode;
        public string visitroutname;
        public string description;
        public string activity;

    }
    public class Way
    {
        public int syscode;
        public string wayname;

    }
    public class Zone
    {
        public int syscode;
        public string zonename;

    }
    public class ProductsGroup
    {
        public int groupidsyscode;
        public string groupname;

    }
    /// <summary>
    /// The only type here using auto-properties instead of fields; Json.NET handles public
    /// properties like fields, so the JSON keys are still lat and lon.
    /// </summary>
    public class latlong
    {
        public float lat { get; set; }
        public float lon { get; set; }
    }

    /// <summary>
    /// productPrice_key is decimal while counts, discounts and tax are float, and C# has no
    /// implicit conversion between decimal and float, so any line total built from them must cast
    /// one side first.
    /// </summary>
    public class FactorDetails
    {
        public int ItemID_key;
        public int relatedFactorID_key;
        public int productID_key;
        public decimal productPrice_key;
        public float productCount_key;
        public int productDeficit_key;
        public int productGroupID_key;
        public float productDiscountAmount_key;
        public float productDiscountPercentage_key;
        public float productTaxAmount_key;
        public float productTaxPercentage_key;
        public string productDescription_key;
        public string payType_key;
        public string sellGroup_key;
        public string productUnit_key;
        public int productUnitRate;
        public bool HasOffer_key;
        public float VisitorPercentage_key;
        public float productOffer_key;
        public float Count;
        public float length;
        public float width;
        public string Term;//mode of payment
    }
    /// <summary>
    /// BankNumber and CustomCheckNo are decimal rather than string, so leading zeros in them are
    /// not kept.
    /// </summary>
    public class DocDetails
    {
        public int Fk_docSysCode;
        public int Fk_AccountSyscode;
        public decimal AmmountIN;
        public decimal AmmountOUT;
        public int UserRowNo;
        public int SndFk_AccountSyscode;
        public string Comment;
        public decimal BankNumber;
        public decimal CustomCheckNo;
        /// <summary>
        /// These five strings start as empty strings, so an instance built in code serialises them
        /// as "" when never set, and a JSON object lacking one of these keys leaves the empty
        /// string in place.
        /// </summary>
        public string CheckSerialNo = "";
        public string CheckDate = "";
        public string BankName = "";
        public string CheckComment = "";
        public string AccNo = "";

    }
    public class CheckData
    {
        
    }
    /// <summary>
    /// RowsCount and DetailsCount are plain values; nothing in this type keeps them equal to the
    /// length of the FactorDetails array.
    /// </summary>
    public class FactorMaster
    {
        public int orderID_key;
        public string orderDate_key;
        public string orderPayType_key;
        public float orderTaxPercentage_key;
        public float orderTaxAmount_key;
        public float orderDiscountPercentage_key;
        public float orderDiscountAmount_key;
        public string orderDescription_key;
        public int orderCustomerID_key;
        public string orderCustomerName_key;
        public int orderSentFlag_key;
        public string signature;
        public int RowsCount;
        public decimal DetailsCount;
        public decimal TotalFee;
        /// <summary>
        /// Unlike orderDate_key, this is a DateTime, so an incoming value must parse as a date for
        /// deserialisation to succeed, and it stays DateTime.MinValue when the key is absent.
        /// </summary>
        public DateTime ExtDateTime;
        public FactorDetails[] FactorDetails;

    }
    /// <summary>
    /// One document header owning its DocDetails lines; SysDate stays DateTime.MinValue when absent
    /// from the JSON, while DocDate is free text.
    /// </summary>
    public class DocMaster
    {
        public int SysCode;
        public int DocInternalId;
        public string DocDate;
        public string Comment;
        public DateTime SysDate;
        public DocDetails[] DocDetails;
    }
    /// <summary>
    /// Wraps the batch so it travels as an object with one key, FactorMaster, holding the array; if
    /// that key is absent the array stays null, not empty.
    /// </summary>
    public class FactorsList
    {
        public FactorMaster[] FactorMaster;
    }
    public class DocList
    {
        public DocMaster[] DocMaster;
    }
    /// <summary>
    /// One pair per order, Internal_orderID_key with Main_orderID_key; DocsListResult,
    /// VisitsListResult and NewCustomersRegedResult share this two-int shape.
    /// </summary>
    public class FactorsListResult
    {
        public int Internal_orderID_key;
        public int Main_orderID_key;

    }
    public class DocsListResult
    {
        public int InternalID;
        public int MainDocID;

    }
    /// <summary>
    /// Every field is a string, flags and GpsInterval included, while VisitorParams holds the same
    /// Acc names as bool and GpsInterval as int, so moving values between them needs parsing or
    /// formatting, e.g. true becomes "True" through bool.ToString.
    /// </summary>
    public class ConfigData
    {
        public string ServerIP;
        public string ServerPort;
        public string GpsInterval;
        public string VisitorID;
        public string VisitorName;
        public string CompanyId;
        public string CompanyName;
        public string Username;
        public string Password;
        public string ExpireDate;//Tarikhe Oskoshte barname
        public string IsAppExpire;//Marboot be expire time barname
        public string IsAppDemo;//Demo or Commercail
        public string UnSuccVisitTypes;
        
        public string AccDefCustomer;
        public string AccViewFactor;
        public string AccViewRemainHesab;
        public string AccInsertFactor;
        public string AccInsertFactorBG;
        public string AccViewVisitList;
        public string AccViewRemainKala;
        public string AccView5Price;
        public string AccViewDiscountPercent;
        public string AccChangeSettings;
        public string AccChangePrice;
        public string AccSetDiscount;
        public string AccViewReports;
        public string AccManagerAssistant;
        public string ShowAllCustomers;//Customer-list nashan dadeh shavad ya kheer


    }
    /// <summary>
    /// Unlike ConfigData, the switches InvoiceShareSystem, GPSsystem, ManagerAssistant and Document
    /// are bool here, whereas ConfigDataDetail repeats InvoiceShareSystem and GPSsystem as strings.
    /// </summary>
    public class ConfigDataMaster
    {
        public string ServerIP;
        public string ServerPort;
        public string Username;
        public string Password;
        public string CoName;
        public string CoLogo;
        public bool InvoiceShareSystem;
        public bool GPSsystem;
        public bool ManagerAssistant;
        public bool Document;
        public string Status;

    }
    /// <summary>
    /// Adds the five AccViewList fields that ConfigData lacks, matching the last five bool fields
    /// of VisitorParams by name.
    /// </summary>
    public class ConfigDataDetail
    {
        public string GpsInterval;
        public string VisitorID;
        public string UnSuccVisitTypes;

        public string AccDefCustomer;
        public string AccViewFactor;
        public string AccViewRemainHesab;
        public string AccInsertFactor;
        public string AccInsertFactorBG;
        public string AccViewVisitList;
        public string AccViewRemainKala;
        public string AccView5Price;
        public string AccViewDiscountPercent;
        public string AccChangeSettings;
        public string AccChangePrice;
        public string AccSetDiscount;
        public string AccViewReports;
        public string AccManagerAssistant;
        public string ShowAllCustomers;//Customer-list nashan dadeh shavad ya kheer
        public string AccViewListInvoices;
        public string AccViewListInvoiceDetails;
        public string AccViewListBanks;
        public string AccViewListChequeGet;
        public string AccViewListChequeGive;
        public string InvoiceShareSystem;
        public string GPSsystem;
        public string Status;


    }
    /// <summary>
    /// visit_date and visit_type are strings, so deserialising performs no date or type check on
    /// them.
    /// </summary>
    public class VisitMaster
    {
        public int visit_id;
        public int customer_code;//code e Hesab e Moshtari
        public string visit_date;
        public string visit_description;
        public string visit_type;

    }
    public class VisitsList
    {
        public VisitMaster[] VisitMaster;
    }
    public class VisitsListResult
    {
        public int Internal_VisitID_key;
        public int Main_VisitID_key;
    }
    public class NewCustomerItems_old
    {
        public int CustomerID;//InternalID(MobileId)
        public string Title;//Noe Hesab
        public int CreditLimit;//Eatebar
        public int GroupId1;//Group 1
        public int GroupId2;//Group 2
        public int GroupId3;//Group 3
        public int GroupId4;//Group 4
        public string Comment;
        public string Introducer;
        public int Code;//shomare hesab
        public int ContactId;
        public int SalePriceNo;//Pricing METHOD
        public int ZoneId;//zone
        public int WayId;//Way
        public bool BlackList;
        public int MoarefCode;//Codeh moaref dar account view
    }
    /// <summary>
    /// Latitude and Longitude are double like Customer.cuslat and cuslong; image and Signature are
    /// plain strings, so any binary content must already be text-encoded when it reaches this type.
    /// </summary>
    public class NewCustomerItems
    {
        public int CustomerID;
        public string Title;
        public int GroupId;
        public string Comment;
        public int CreditLimit;
        public int WayId;
        public int ZoneId;
        public string Address;
        public double Latitude;
        public double Longitude;
        public string Tel;
        public string Mobile;
        public string Fax;
        public string Email;
        public string Signature;
        public string image;
    }
    public class NewCustomers
    {
        public NewCustomerItems[] NewCustomerItems;
    }
    public class NewCustomersRegedResult
    {
        public int Internal_CustomerID_key;//ID Moshtari dar vizitor
        public int Main_CustomerID_key;//ID Moshtari dar server
    }
    /// <summary>
    /// Each permission switch is a bool and GpsInterval an int, so a key missing from the JSON
    /// leaves its switch false and the interval 0.
    /// </summary>
    public class VisitorParams
    {
        public string VisitorName;
        public string LisenceCode;
        public int GpsInterval;
        public bool Enable;
        public bool AccDefCustomer;
        public bool AccViewFactor;
        public bool AccViewRemainHesab;
        public bool AccInsertFactor;
        public bool AccInsertFactorBG;
        public bool AccViewVisitList;
        public bool AccViewRemainKala;
        public bool AccView5Price;
        public bool AccViewDiscountPercent;
        public bool AccChangeSettings;
        public bool AccChangePrice;
        public bool AccSetDiscount;
        public bool AccViewReports;
        public bool AccManagerAssistant;
        public bool ShowAllCustomers;
        public bool AccViewListInvoices;
        public bool AccViewListInvoiceDetails;
        public bool AccViewListBanks;
        public bool AccViewListChequeGet;
        public bool AccViewListChequeGive;
    }
    public class LicenseKey
    {
        public string Owner_ID;//mobile identifier
        public string Company_ID;//Company Identifier
        public string VisitorID;//Visitor Identifier
    }

    /// <summary>
    /// Remain and LastDate are strings, so ordering or summing them needs parsing; the cheque lists
    /// below also carry their amounts as strings, unlike the decimal amounts in DocDetails.
    /// </summary>
    public class ListBanks
    {
       public string LastDate;
       public string Remain;
       public string AccountNo;
       public string Title;
       
    }
    public class ListChequeGet
    {
       public string SerialNo;
       public string CheckDate;
       public string BankName;
       public string AmmountIN;
       public string DocDate;
       public string Belongto;
       public string Comment;
       public string Status;
      
    }
    public class ListChequeGive
    {
       public string SerialNo;
       public string CheckDate;
       public string BankName;
       public string AmmountOUT;
       public string DocDate;
       public string Belongto;
       public string Comment;
       public string Status;

    }
    /// <summary>
    /// Holds the same four values as GpsPoints, without Idx, all as strings.
    /// </summary>
    public class GpsSystemDetail
    {
       
       public string Long ;
       public string Lat ;
       public string Date ;
       public string Speed ;
     
    }
    /// <summary>
    /// Quantity, Fee and TotalFee are strings while DiscountPercent and TaxPer are decimal, so a
    /// row total cannot be recomputed without parsing.
    /// </summary>
    public class ListInvoiceDetails
    {
        public string GoodSysCode;
        public string Quantity;
        public string Fee;
        public string Unit;
        public decimal DiscountPercent;
        public string Title;
        public string RowNo;
        public string TotalFee;
        public int FK_InvoiceSysCode;
        public decimal TaxPer;
        
    }
    /// <summary>
    /// TotalAmount is the only amount and is decimal; Type, Amani and FK_DocsysCode stay 0 or false
    /// when absent from the JSON.
    /// </summary>
    public class ListInvoices
    {
       public string CustomerName ;
       public string InvoiceSerialNo ;
       public string InvoiceDate ;
       public decimal TotalAmount ;
       public string Caption ;
       public int Type ;
       public bool Amani ;
       public int FK_DocsysCode;
    }



}
