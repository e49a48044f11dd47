/*
 * Command-line driver for the Cryptography form. It parses options, opens a new form or an
 * existing form file under a role (Senders by default), and starts FormCode. It then writes each
 * --set value into its field, optionally submits, prints the main data source's XML and closes the
 * host.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.XPath;
using CryptographyExample;
using InfoPathHelpers;
using Microsoft.Office.InfoPath;

namespace CryptographyForm
{
    /// <summary>
    /// Does InfoPath's part for the Cryptography form, in the InfoPath stand-in: opens the template, new or from
    /// a form XML file, as a role; starts the form code; fills in fields; submits; prints what came of it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string template = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Template");
            string role = "Senders";
            string formFile = null;
            bool submit = false;
            var values = new List<string[]>();

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--role":
                        // Options that take a value consume the next argument with ++i, so one
                        // given last without its value throws IndexOutOfRangeException.
                        role = args[++i];
                        break;
                    case "--open":
                        formFile = args[++i];
                        break;
                    case "--set":
                        // The limit of 2 keeps any further '=' in the value: "my:note=a=b" gives
                        // field my:note and value "a=b". A --set without '=' leaves no value[1]
                        // for the loop below.
                        values.Add(args[++i].Split(new[] { '=' }, 2));
                        break;
                    case "--submit":
                        submit = true;
                        break;
                    default:
                        Console.Error.WriteLine("usage: CryptographyForm.exe [--role ROLE] [--open FORM.xml] [--set my:Field=value ...] [--submit]");
                        return 2;
                }
            }

            FormHost host = formFile == null ? FormHost.New(template, role) : FormHost.Open(template, formFile, role);
            XmlFormHostItem form = host.Start(typeof(FormCode));

            foreach (string[] value in values)
            {
                // Field paths are relative to /my:myFields and need their prefix, such as
                // my:Field.
                XPathNavigator field = form.CreateNavigator().SelectSingleNode("/my:myFields/" + value[0], form.NamespaceManager);
                NodeOperations.SetValue(field, value[1], false);
            }

            if (submit)
            {
                Console.WriteLine(host.Submit() ? "Submitted." : "Submit cancelled.");
                // The recipient line is printed only when the Email Submit connection reports one.
                var email = (EmailSubmitConnection)form.DataConnections["Email Submit"];
                if (email.SentTo != null)
                {
                    Console.WriteLine("Email Submit sent to " + email.SentTo + ", attachment " + email.SentAttachment);
                }
            }

            // Printed whether or not a submit ran, so it shows the data after all --set values.
            Console.WriteLine(form.MainDataSource.CreateNavigator().OuterXml);
            host.Close();
            return 0;
        }
    }
}
