/*
 * Command-line example: it opens the data folder given as the first argument and appends one
 * application made from the company, the title and an optional posting URL. It then saves, prints
 * every application and the revision, and writes all of them to applications.csv in that folder.
 */
using JobFlowCRM;

if (args.Length < 3)
{
    Console.WriteLine("usage: dotnet run --project example -- <data folder> <company> <job title> [posting url]");
    return 1;
}

var store = new DataStore(args[0]);
// Load sets the message only when it has something to report, such as a legacy import; otherwise
// it stays null.
var data = store.Load(out var recoveryMessage);
if (recoveryMessage is not null) Console.WriteLine(recoveryMessage);

data.Applications.Add(new JobApplication { Company = args[1], JobTitle = args[2], PostingUrl = args.Length > 3 ? args[3] : "" });
store.Save(data);

foreach (var application in data.Applications)
    Console.WriteLine($"{application.Company} | {application.JobTitle} | {application.Status} | {application.CanonicalUrl}");
Console.WriteLine($"revision {data.Revision}");

store.ExportCsv(data.Applications, Path.Combine(store.DataFolder, "applications.csv"));
return 0;
