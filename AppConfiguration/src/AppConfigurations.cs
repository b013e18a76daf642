/*
 * Keeps fixed server addresses, SQL Server login settings, a listener address and route
 * credentials as public static strings that any code can read or reassign at run time.
 */
namespace AppConfiguration
{
    public class AppConfigurations
    {
        /// <summary>
        /// Each address takes the SQL Server form host\instance,port.
        /// </summary>
        public static string IP_SolrirexMaster = @"127.0.0.1\sqlserver ,1433";
        public static string IP_DastyarOwnerCo = @"127.0.0.1\sqlserver ,1433";


        /// <summary>
        /// Matches the instance named after the backslash in IP_DastyarOwnerCo, so change both
        /// together.
        /// </summary>
        public static string SQLInstanceName_DastyarOwnerCo = "sqlserver";
        public static string SQLUser_DastyarOwnerCo = "<db-user>";
        public static string SQLPass_DastyarOwnerCo = "<db-password>";


        /// <summary>
        /// The * stands for any host name on port 9096.
        /// </summary>
        public static string MarketingAssitantPort = "http://*:9096/";

        /// <summary>
        /// The user and pass that the visit route list (/visitroutlist) answers.
        /// </summary>
        public static string VisitRoutesUser = "android";
        public static string VisitRoutesPass = "android";

    }
}
