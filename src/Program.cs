/*
 * Gathers the hardware details, writes them to an XML file, then prints the output path and how
 * long both steps took.
 */
using System;
using System.Management;
using System.Net.NetworkInformation;
using BraviMex;

namespace BraviMex
{
    class Program
    {
        static void Main(string[] args)
        {
            string fileName;
            // The first argument, if present, is the output path; otherwise a fixed default path
            // is used, and any further arguments are ignored.
            if (args.Length == 0)
            {
                fileName = @"C:\ssew.dat";
            }
            else
            {
                fileName = args[0];
            }

            DateTime startTime = DateTime.Now;

            InformationExtractor extractor = new InformationExtractor();

            // Must run before MakeXMLFile, which only writes what this call stored.
            extractor.ExtractInformation();
            extractor.MakeXMLFile(fileName);

            DateTime endTime = DateTime.Now;
            Console.WriteLine("Output File: " + fileName);
            Console.WriteLine("Elapsed time is " + endTime.Subtract(startTime).ToString());
        }
    }
}
