/*
 * Builds a seek index for an MPEG transport stream file by reading it in 188-byte packets and
 * driving a three-step state in indexingState. The first step finds a PMT section and takes the
 * PCR PID from it. The second takes the first PCR on that PID as the time origin. The third writes
 * an 11-byte entry to a ".tsx" file for each payload-unit start on that PID whose latest PCR
 * differs from the last one indexed. Counts, the PCR span and the run time are printed at the end.
 */
using Microsoft.VisualBasic.CompilerServices;
using System;
using System.IO;

namespace UniversalIndexer
{
    [StandardModule]
    internal sealed class Main
    {
        [STAThread]
        public static void Run()
        {
            // The 33-bit PCR base counts 90 kHz ticks, so dividing by this gives seconds.
            const double TSFrequency = 90000d;
            // The 9-bit PCR extension counts 27 MHz ticks and adds sub-tick precision to the base.
            const double PCRExtensionFrequency = 27000000d;
            byte[] TSPacket;
            string TSFilename = @"V:\GALSAZA\merantau_720x576.ts";
            double firstPCR;
            double newPCR;
            double oldPCR;
            string indexFilename;
            int bytesRead;
            long packetCount;
            int pcrPid;
            long filteredCount;
            long pesCount;
            StreamReader reader;
            DateTime startDate;
            // 0 means searching for the PMT, 1 means searching for the first PCR and 2 means
            // indexing. The state only ever moves forward.
            int indexingState;
            StreamWriter writer;
            byte adaptationFieldControl;
            byte payloadUnitStartIndicator;
            int pid;
            byte syncByte;
            byte transportErrorIndicator;
            byte scramblingControl;
            long pcrBase;
            int pcrExtension;
            byte[] indexEntry;
            byte fraction;
            long seconds;

            if (!File.Exists(TSFilename))
            {
                Console.WriteLine("ERROR: Input file [" + TSFilename + "] doesn't exist!");
            }
            else
            {
                // Keeps only the last three characters and compares them in lower case, so a name
                // ending in ".TS" also passes.
                if (TSFilename.Remove(0, TSFilename.Length - 3).ToLower() != ".ts")
                {
                    Console.WriteLine("ERROR: Input file [" + TSFilename + "] isn't a .ts file!");
                }
                else
                {
                    // The index is written next to the input with an extra "x", and any existing
                    // file is overwritten.
                    indexFilename = TSFilename + "x";
                    Console.WriteLine("Starting indexing of [" + TSFilename + "]");
                    Console.WriteLine("Searching the first PSI-PMT packet...");
                    reader = new StreamReader(TSFilename);
                    writer = new StreamWriter(indexFilename, false);
                    bytesRead = 0;
                    packetCount = 0;
                    indexingState = 0;
                    pcrPid = 0;
                    firstPCR = 0;
                    newPCR = 0;
                    oldPCR = 0;
                    pesCount = 0;
                    filteredCount = 0;
                    startDate = DateTime.Now;
                    TSPacket = new byte[188];
                    bool isCheck;
                    try
                    {
                        do
                        {
                            // Raw bytes are read from the underlying stream, so the reader's text
                            // decoding is never used.
                            bytesRead = reader.BaseStream.Read(TSPacket, 0, 188);
                            if (bytesRead == 188)
                            {
                                packetCount = checked(packetCount + 1);
                                syncByte = TSPacket[0];
                                // These lines unpack the 4-byte TS header: the error flag is bit 7
                                // of byte 1, payload start is bit 6, the 13-bit PID spans byte 1
                                // and byte 2, scrambling is the top two bits of byte 3 and
                                // adaptation-field control is the next two bits.
                                transportErrorIndicator = (byte)((TSPacket[1] & 128) >> 7);
                                payloadUnitStartIndicator = (byte)((TSPacket[1] & 64) >> 6);
                                pid = ((TSPacket[1] & 31) << 8) + TSPacket[2];
                                scramblingControl = (byte)((TSPacket[3] & 192) >> 6);
                                adaptationFieldControl = (byte)((TSPacket[3] & 48) >> 4);
                                // 71 is the 0x47 sync byte. Zeroing bytesRead ends the loop, but
                                // the rest of this packet is still processed below.
                                if (syncByte != 71)
                                {
                                    Console.WriteLine("ERROR: Missing the TS sync byte!");
                                    bytesRead = 0;
                                }

                                if (indexingState == 0)
                                {
                                    // Accepts clean, unscrambled, non-null packets (8191 is the
                                    // null PID). They must start a payload and have no adaptation
                                    // field, so byte 4 is the section pointer field.
                                    if (transportErrorIndicator == 0 && payloadUnitStartIndicator == 1 && pid != 8191 && scramblingControl == 0 && adaptationFieldControl == 1)
                                    {
                                        // Payloads that begin with the PES start code 00 00 01 are
                                        // not PSI sections and are skipped.
                                        if (!(TSPacket[4] == 0 && TSPacket[5] == 0 && TSPacket[6] == 1))
                                        {
                                            // Requires a zero pointer field, table id 2 (a PMT
                                            // section), a set section-syntax bit and a clear
                                            // following bit.
                                            isCheck = TSPacket[4] == 0 && TSPacket[5] == 2 && (TSPacket[6] & 192) == 128;
                                            if (isCheck)
                                            {
                                                Console.WriteLine(" * PMT PID is " + pid.ToString() + " (0x" + pid.ToString("X") + ") - " + checked(packetCount - 1).ToString() + " Packets skipped since beginning");
                                                // With the section starting at byte 5, the 13-bit
                                                // PCR PID sits in bytes 13-14, after the table id,
                                                // section length, program number, version byte and
                                                // two section-number bytes.
                                                pcrPid = ((TSPacket[13] & 31) << 8) + TSPacket[14];
                                                Console.WriteLine(" * PCR PID is " + pcrPid.ToString() + " (0x" + pcrPid.ToString("X") + ") - We assume it is also the video PID");
                                                indexingState = 1;
                                                Console.WriteLine("Searching the first PCR...");
                                            }
                                        }
                                    }
                                }

                                isCheck = indexingState == 1 || indexingState == 2;
                                if (isCheck)
                                {
                                    // Adaptation-field control 2 or 3 means an adaptation field is
                                    // present, and only that field can carry a PCR.
                                    if (pid == pcrPid && transportErrorIndicator == 0 && (adaptationFieldControl == 2 || adaptationFieldControl == 3))
                                    {
                                        // Byte 4 is the adaptation field length and byte 5 holds
                                        // its flags, where 0x10 marks a PCR.
                                        if (TSPacket[4] > 0 && (TSPacket[5] & 16) == 16)
                                        {
                                            // Bytes 6-9 give the upper 32 bits of the base, and
                                            // the top bit of byte 10 is its lowest bit.
                                            pcrBase = checked(((long)TSPacket[6] << 25) + ((long)TSPacket[7] << 17) + ((long)TSPacket[8] << 9) + ((long)TSPacket[9] << 1) + ((long)(TSPacket[10] & 128) >> 7));
                                            // The extension is the lowest bit of byte 10 followed
                                            // by all of byte 11.
                                            pcrExtension = ((TSPacket[10] & 1) << 8) + TSPacket[11];
                                            // For example, base 900000 and extension 13500 give 10
                                            // + 0.0005 = 10.0005 s.
                                            newPCR = pcrBase / TSFrequency + pcrExtension / PCRExtensionFrequency;
                                            isCheck = indexingState == 1;
                                            if (isCheck)
                                            {
                                                indexingState = 2;
                                                // Every later entry's time is measured from this
                                                // value.
                                                firstPCR = newPCR;
                                                Console.WriteLine(" * First PCR value is " + firstPCR.ToString("0.000") + "s - " + checked(packetCount - 1).ToString() + " Packets skipped since beginning");
                                                Console.WriteLine("Searching PES sections start for indexing...");
                                            }
                                        }
                                    }
                                }

                                isCheck = indexingState == 2;
                                if (isCheck)
                                {
                                    // Because the PCR is read above before this check, a packet
                                    // that carries both a PCR and a payload start is indexed with
                                    // its own PCR.
                                    if (pid == pcrPid && transportErrorIndicator == 0 && payloadUnitStartIndicator == 1)
                                    {
                                        pesCount = checked(pesCount + 1);
                                        // At most one entry is written per distinct PCR. Later
                                        // payload starts before the next PCR change are only
                                        // counted as filtered. oldPCR starts at 0, so the first
                                        // start is written unless its PCR is exactly 0.
                                        isCheck = oldPCR != newPCR;
                                        if (isCheck)
                                        {
                                            oldPCR = newPCR;
                                            // The entry holds three fixed leading bytes, three
                                            // little-endian bytes of seconds, one byte of fraction
                                            // in 1/255ths and four little-endian bytes of packet
                                            // number.
                                            indexEntry = new byte[11];
                                            indexEntry[0] = 129;
                                            indexEntry[1] = 0;
                                            indexEntry[2] = 0;
                                            // The offset is measured from the first PCR and rounded
                                            // down, so the fraction is never negative. For example,
                                            // 12.5 s gives seconds 12 (0C 00 00) and fraction
                                            // round(0.5*255) = 128, and a PCR 0.5 s below the first
                                            // gives seconds -1 (FF FF FF) and fraction 128.
                                            seconds = checked((long)Math.Floor(newPCR - firstPCR));
                                            indexEntry[3] = checked((byte)(seconds & 255L));
                                            indexEntry[4] = checked((byte)((seconds & 65280L) >> 8));
                                            indexEntry[5] = checked((byte)((seconds & 16711680L) >> 16));
                                            // The remainder lies in [0, 1), so the result is
                                            // 0..255. For example, 0.2 gives 51.
                                            fraction = checked((byte)Math.Round((newPCR - firstPCR - seconds) * 255d));
                                            indexEntry[6] = fraction;
                                            // packetCount was already incremented for this packet,
                                            // so it is the packet's 1-based number. For example,
                                            // packet 300 is stored as 2C 01 00 00.
                                            indexEntry[7] = checked((byte)(packetCount & 255L));
                                            indexEntry[8] = checked((byte)((packetCount & 65280L) >> 8));
                                            indexEntry[9] = checked((byte)((packetCount & 16711680L) >> 16));
                                            indexEntry[10] = checked((byte)((packetCount & -16777216L) >> 24));
                                            writer.BaseStream.Write(indexEntry, 0, 11);
                                        }
                                        else
                                        {
                                            filteredCount = checked(filteredCount + 1);
                                        }
                                    }
                                }
                            }

                            // A short read ends the loop with this warning, while a 0-byte read at
                            // end of file ends it silently.
                            isCheck = bytesRead > 0 && bytesRead < 188;
                            if (isCheck)
                                Console.WriteLine("WARNING: The file doesn't contain an exact number of TS packets!");
                            isCheck = bytesRead == 188;
                        }
                        while (isCheck);
                    }
                    finally
                    {
                        // Both files are closed even when an exception, such as a checked
                        // overflow, leaves the loop.
                        reader.Close();
                        writer.Close();
                    }
                    Console.WriteLine(" * " + packetCount.ToString() + " TS packets were read");
                    Console.WriteLine(" * " + pesCount.ToString() + " PES sections were found");
                    Console.WriteLine(" * " + filteredCount.ToString() + " PES sections were filtered");
                    // The PCR summary is printed only when both values are non-zero. The length is
                    // the last PCR seen minus the first.
                    isCheck = firstPCR > 0 && newPCR > 0;
                    if (isCheck)
                    {
                        Console.WriteLine(" * Last PCR value is " + newPCR.ToString("0.000") + "s");
                        Console.WriteLine(" * Movie length estimation is " + (newPCR - firstPCR).ToString("0.000") + "s");
                    }
                    TimeSpan runningTime = DateTime.Now.Subtract(startDate);
                    Console.WriteLine(" * Indexing running time was " + runningTime.TotalSeconds.ToString("0.000") + "s");
                    Console.WriteLine("End of indexing.");
                    // Waits for a key press before returning.
                    Console.ReadKey();
                }
            }
        }
    }
}
