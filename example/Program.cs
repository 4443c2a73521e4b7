using System;
using System.Data;
using System.Globalization;
using Dorranor;
using Dorranor.MetSat;

/// <summary>
/// Does the part of the scheduler and the web site, which are not here: one command a job.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("MetSatRun process | clear DAYS | report FOLDER | identify NAME... | products | query PRODUCT START BEFOREEND | images PRODUCT EXTENSION MAXCOUNT MAXTARGETCOUNT | link PRODUCT SIZE | daily | regular");
            // Exit code 2 marks a usage error, and 0 marks success.
            return 2;
        }

        switch (args[0])
        {
            case "process":
                Process.ProcessReadyDirectory();
                break;
            case "clear":
                // A missing or non-numeric argument throws rather than printing the usage.
                Process.ClearStore(int.Parse(args[1]));
                break;
            case "report":
                XRIT.Report(args[1]);
                break;
            case "identify":
                for (int i = 1; i < args.Length; i++)
                    Log.Report(args[i] + "\t" + ProductIdentify.DetermineProduct(args[i]));
                break;
            case "products":
                Log.Report("Products", new object[] { View.Products() });
                break;
            case "query":
                // Dates are parsed with the invariant culture, so their format does not depend on
                // the machine locale.
                DataSet dataSet = View.Query(args[1], DateTime.Parse(args[2], CultureInfo.InvariantCulture), DateTime.Parse(args[3], CultureInfo.InvariantCulture));
                Log.Report("Query " + args[1], new object[] { dataSet.Tables[0], dataSet.Tables[1] });
                break;
            case "images":
                Log.Report("Images " + args[1], new object[] { WebImagesFront.ProductImagesTable(args[1], args[2], int.Parse(args[3]), int.Parse(args[4])) });
                break;
            case "link":
                // The control only receives the URL and tooltip that SetLinkImage sets, so both
                // can be printed.
                System.Web.UI.WebControls.HyperLink hyperLink = new System.Web.UI.WebControls.HyperLink();
                WebImagesFront.SetLinkImage(hyperLink, args[1], int.Parse(args[2]));
                Log.Report("ImageUrl\t" + hyperLink.ImageUrl);
                Log.Report("ToolTip\t" + hyperLink.ToolTip);
                break;
            case "daily":
                WebImagesBack.StartDailyProcesses();
                break;
            case "regular":
                WebImagesBack.StartRegularProcesses();
                break;
            default:
                Console.Error.WriteLine("MetSatRun: unknown command " + args[0]);
                return 2;
        }

        return 0;
    }
}
