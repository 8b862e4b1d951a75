// Does the COM host's part: creates the two service classes, prints the tenants, registers one
// document location and prints that tray's and that document's history.
using System;
using System.Runtime.InteropServices;
using DWLocationInfoServiceLib;
using DWLocationInfoServiceLib.DataStruct;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 5)
        {
            Console.Error.WriteLine("usage: LocationInfoExample.exe TENANT_ID TRAY_ID TRAY_NAME DOCUMENT_ID DOCUMENT_NAME");
            return 2;
        }
        try
        {
            TenantItem[] tenants;
            new LocationInfoEntryServiceImp().GetTenantList(out tenants);
            foreach (TenantItem tenant in tenants)
            {
                Console.WriteLine("tenant {0}: {1}", tenant.tenantID, tenant.tenantName);
            }

            ILocationInfoLogService log = new LocationInfoLogServiceImp();
            log.RegisterLocationInfoData(args[0], new RegisterData
            {
                documentID = args[3], generationID = args[3] + "-1", parentID = string.Empty, documentName = args[4], pageCount = 1,
                operationDate = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), operationType = 1,
                trayID = args[1], trayName = args[2], trayUri = "tray://" + args[1], pluginID = string.Empty, documentStatus = "0",
            });
            Console.WriteLine("registered {0} in tray {1}", args[3], args[1]);

            int total;
            bool limited;
            SearchTrayResultItem[] trayItems;
            SearchTrayConditionInfo condition = new SearchTrayConditionInfo
            {
                trayID = args[1], userType = ConstData.USERTYPE_ALL, searchType = ConstData.SEARCHTYPE_LAST, dateFrom = string.Empty, dateTo = string.Empty, startIndex = 0, maxCount = 100,
            };
            log.SearchLocationInfoDataForTray(args[0], condition, out total, out limited, out trayItems);
            Console.WriteLine("tray {0}: {1} document(s){2}", args[1], total, limited ? " (limited)" : string.Empty);
            foreach (SearchTrayResultItem item in trayItems)
            {
                Console.WriteLine("  {0} {1} {2} {3}", item.documentID, item.documentName, item.operationDate, item.operationUserName);
            }

            SearchDocumentResultItem[] documentItems;
            log.SearchLocationInfoDataForDocument(args[0], args[3], out documentItems);
            Console.WriteLine("document {0}: {1} record(s)", args[3], documentItems.Length);
            foreach (SearchDocumentResultItem item in documentItems)
            {
                Console.WriteLine("  {0} {1} {2} {3}", item.generationID, item.trayName, item.operationDate, item.operationUserName);
            }
            return 0;
        }
        catch (COMException ex)
        {
            Console.Error.WriteLine("COMException 0x{0:X8}", ex.ErrorCode);
            return 1;
        }
    }
}
