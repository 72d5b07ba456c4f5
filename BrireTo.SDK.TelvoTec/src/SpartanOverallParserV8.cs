/*
 * Reads the overall section of a version 8 Spartan file from a stream into a SpartanRecord,
 * locating the section through a manifest entry. After a file info header, it walks tagged blocks
 * until the section's end. Each block header is decoded into a shared buffer and dispatched by tag
 * to a handler. The handler checks the header's tag, version and length, reads the body and
 * footer, compares a CRC16 with the footer, and on a match copies the data into the record. The
 * handlers share the byte buffer, the m_overallFile struct and a running success count that is
 * passed in and returned, and that count sets the final ParseResult.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BrireTo.SDK.TelvoTec.Utilities;
using BrireTo.SDK.LorvaDex.Core;
using BrireTo.SDK.LorvaDex.Legacy;

namespace BrireTo.SDK.TelvoTec
{
    /// <summary>
    /// The attributes tag this parser with file version 8 and the SectOverall section.
    /// </summary>
    [FileVersion(Version=8)]
    [FileSection(Section = SpartanFileBlock.SectOverall)]
    public class SpartanOverallParserV8 : SpartanRecordParser
    {
        /// <summary>
        /// Holds the headers, bodies and footers that the block handlers decode, and Parse reads
        /// rangeDataHeader from it to choose the expected block count. Because it is instance
        /// state, overlapping Parse calls on one instance write to the same struct.
        /// </summary>
        protected OverallDataFileSpartan_t m_overallFile;

        /// <summary>
        /// Decodes one overall section: it checks the section bounds, reads the file header, then
        /// loops over blocks, letting each handler add one to the success count when its block
        /// validates. The order of blocks in the file does not matter, because each is dispatched
        /// by its own tag.
        /// </summary>
        protected override ParseResult Parse( Stream source, SpartanRecord dataRec, ManifestEntrySpartan_t manifestEntry )
        {
            ParseResult dataState = ParseResult.NoResult;

            // The manifest range must lie inside the stream before anything is read; for example,
            // a start offset of 100 and a length of 50 against a 120-byte stream gives 150 > 120
            // and returns CriticalError at once.
            if( manifestEntry.startOffset + manifestEntry.length > source.Length )
            {
                return ParseResult.CriticalError;
            }

            source.Seek( manifestEntry.startOffset, SeekOrigin.Begin );
            // The buffer is the larger of the section length and the whole-struct size, for
            // example 800 bytes when the section is 500 and the struct is 800. Every read in this
            // class reuses it, and each handler's check that the header length is no more than the
            // buffer length keeps the CRC range inside it.
            byte[] overallBytes = new byte[Math.Max( manifestEntry.length, Marshal.SizeOf<OverallDataFileSpartan_t>() )];
            // Initialises m_overallFile from a freshly allocated buffer, so that each call starts
            // from a new struct instead of one left over from a previous parse.
            m_overallFile = LDConvert.ByteArrayToStruct<OverallDataFileSpartan_t>( overallBytes );
            // Running count of validated blocks, threaded through every handler call and returned
            // updated.
            int parseSuccesses = 0;

            source.Seek(manifestEntry.startOffset, SeekOrigin.Begin);
            // The file info header is read into the start of the buffer and decoded before any
            // block.
            source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.fileHeader));
            m_overallFile.fileHeader = LDConvert.ByteArrayToStruct<FileInfoHeaderSpartan_t>(overallBytes);
            // The file name is copied to the record straight away, with no tag or CRC check on the
            // file header.
            dataRec.DataFileName = m_overallFile.fileHeader.name;


            // Blocks are consumed until the stream position reaches the end of the section given
            // by the manifest entry.
            while( source.Position < manifestEntry.startOffset + manifestEntry.length )
            {
                BlockHeaderSpartan_t blkHeader = new BlockHeaderSpartan_t();
                // The block header bytes stay at the start of the buffer, and every handler
                // re-decodes its own header from them. No other read may happen between this line
                // and the dispatch.
                source.Read(overallBytes, 0, Marshal.SizeOf(blkHeader));
                blkHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

                // Subtracting STSect turns the start tag into a block kind, so a tag equal to
                // STSect plus N selects the handler for kind N.
                switch( (BlockTagSpartan)(blkHeader.starttag - BlockHeaderTagSpartan.STSect) )
                {
                    case BlockTagSpartan.deviceInfo:
                        // Every handler returns the count it was given, plus one only when its
                        // tag, version, length, CRC and end tag all pass.
                        parseSuccesses = ParseDeviceInfo(source, dataRec, overallBytes, parseSuccesses);
                        break;
                    case BlockTagSpartan.sysSettings:
                        parseSuccesses = ParseSysSettings(source, dataRec, overallBytes, parseSuccesses);
                        break;
                    case BlockTagSpartan.measSettings:
                        parseSuccesses = ParseMeasSettings(source, dataRec, overallBytes, parseSuccesses);
                        break;
                    case BlockTagSpartan.overall:
                        parseSuccesses = ParseOverallData(source, dataRec, overallBytes, parseSuccesses);
                        break;
                    case BlockTagSpartan.oba:
                        parseSuccesses = ParseOba(source, dataRec, overallBytes, parseSuccesses);
                        break;
                    case BlockTagSpartan.excd:
                        parseSuccesses = ParseExcd( source, dataRec, overallBytes, parseSuccesses );
                        break;
                    case BlockTagSpartan.ln:
                        parseSuccesses = ParseLnData( source, dataRec, overallBytes, parseSuccesses );
                        break;
                    case BlockTagSpartan.daily:
                        parseSuccesses = ParseDaily( source, dataRec, overallBytes, parseSuccesses );
                        break;
                    case BlockTagSpartan.profiles:
                        parseSuccesses = ParseProfile( source, dataRec, overallBytes, parseSuccesses );
                        break;
                    case BlockTagSpartan.precal:
                        parseSuccesses = ParsePreCal( source, dataRec, overallBytes, parseSuccesses );
                        break;
                    case BlockTagSpartan.postcal:
                        parseSuccesses = ParsePostCal( source, dataRec, overallBytes, parseSuccesses );
                        break;
                    case BlockTagSpartan.range:
                        parseSuccesses = ParseRange( source, dataRec, overallBytes, parseSuccesses );
                        break;

                    default:
                          // An unrecognised block is skipped by its length plus one footer when
                          // that length is positive and below the section length. For example, a
                          // length of 40 skips 40 bytes plus the footer size. Any other length
                          // moves forward one byte, so the next loop pass tries a header at the
                          // following offset.
                          if (blkHeader.length > 0 && blkHeader.length < manifestEntry.length)
                            source.Seek(blkHeader.length + Marshal.SizeOf(m_overallFile.deviceInfoFooter), SeekOrigin.Current);
                        else
                            source.Seek(1, SeekOrigin.Current);
                        break;

                }
            }
            // The result depends only on how many blocks passed their checks, not on which ones.
            // All 11 blocks, or 12 when the section carries a range block, give Success; 4 up to
            // one short of that gives ParseError, and 0 to 3 gives CriticalError.
            // A block that appears twice and passes both times counts twice.
            if( parseSuccesses == (m_overallFile.rangeDataHeader.starttag == BlockHeaderTagSpartan.STRngData ? 12 : 11) )
            {
                dataState = ParseResult.Success;
            }
            else if( parseSuccesses > 3 )
            {
                dataState = ParseResult.ParseError;
            }
            else
            {
                dataState = ParseResult.CriticalError;
            }

            return dataState;
        }

        /// <summary>
        /// Decodes the range block as a series of variable-length entries, each a 2-byte index and
        /// a 2-byte item type followed by the floats that type carries. Values are written into
        /// dataRec as they are decoded, before the CRC is checked, so they remain set even when the
        /// block later fails validation and is not counted.
        /// </summary>
        private int ParseRange(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.rangeDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
            // The header is accepted only with the STRngData tag, a version of at least
            // RangeDataVersion, and a length from 1 up to the buffer size. If it fails, nothing
            // more is read and the count comes back unchanged.
            if (m_overallFile.rangeDataHeader.starttag == BlockHeaderTagSpartan.STRngData &&
                m_overallFile.rangeDataHeader.ver >= SpartanConstants.RangeDataVersion &&
                m_overallFile.rangeDataHeader.length > 0 &&
                m_overallFile.rangeDataHeader.length <= overallBytes.Length)
            {
                // d is a byte offset into the buffer, and each entry advances it by 4 header bytes
                // plus its payload.
                int d = 0;
                source.Read(overallBytes, 0, SpartanConstants.RangeDataSize * 4);
                while (d < SpartanConstants.RangeDataSize)
                {
                    // blkIndex appears to be unused here
                    BitConverter.ToUInt16(overallBytes, d);
                    d += 2;
                    // Trace: an entry at d = 0 with type 1 reads the type at bytes 2 and 3, then a
                    // float at bytes 4 to 7, leaving d = 8 for the next entry.
                    UInt16 itemType = BitConverter.ToUInt16(overallBytes, d);
                    d += 2;
                    // An item type outside 1 to 4 consumes only its 4 header bytes, and the loop
                    // continues with the next 4 bytes as a new entry.
                    switch (itemType)
                    {
                        case 1:     // Over
                            dataRec.NFOverload = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            break;
                        case 2:     // Under
                            // Each type 2 entry allocates a fresh array, so a later type 2 entry
                            // replaces an earlier one. Only slots 0 to 2 are filled whatever
                            // NumWeightings is.
                            dataRec.NFUnderNoiseFloor = new float[SpartanConstants.NumWeightings];
                            dataRec.NFUnderNoiseFloor[0] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            dataRec.NFUnderNoiseFloor[1] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            dataRec.NFUnderNoiseFloor[2] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            break;
                        case 3:     // Lower
                            // A type 3 payload is six floats: three RMS limits and then three peak
                            // limits, 24 bytes in all.
                            dataRec.NFUnderRangeLimitsRms = new float[SpartanConstants.NumWeightings];
                            dataRec.NFUnderRangeLimitsRms[0] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            dataRec.NFUnderRangeLimitsRms[1] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            dataRec.NFUnderRangeLimitsRms[2] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            dataRec.NFUnderRangeLimitsPeak = new float[SpartanConstants.NumWeightings];
                            dataRec.NFUnderRangeLimitsPeak[0] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            dataRec.NFUnderRangeLimitsPeak[1] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            dataRec.NFUnderRangeLimitsPeak[2] = BitConverter.ToSingle(overallBytes, d);
                            d += 4;
                            break;
                        case 4:     // Octave/Third
                            // A type 4 payload is Num821OctaveBins floats followed by
                            // Num821ThirdBins floats. Each raw value goes unchanged into the
                            // under-range limit array and, less 6.94, into the noise floor array;
                            // a raw 20.0 gives a limit of 20.0 and a noise floor of 13.06.
                            dataRec.NoiseFloorOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.NoiseFloorThirdOctave = new float[SpartanConstants.Num821ThirdBins];
                            dataRec.UnderRangeLimitsOctave = new float[SpartanConstants.Num821OctaveBins];
                            dataRec.UnderRangeLimitsThirdOctave = new float[SpartanConstants.Num821ThirdBins];

                            for (int j = 0; j < SpartanConstants.Num821OctaveBins; ++j)
                            {
                                dataRec.NoiseFloorOctave[j] = (BitConverter.ToSingle(overallBytes, d) - 6.94f) ;
                                dataRec.UnderRangeLimitsOctave[j] = (float)BitConverter.ToSingle(overallBytes, d);
                                d += 4;
                            }
                            for (int j = 0; j < SpartanConstants.Num821ThirdBins; ++j)
                            {
                                dataRec.NoiseFloorThirdOctave[j] = (BitConverter.ToSingle(overallBytes, d) - 6.94f) ;
                                dataRec.UnderRangeLimitsThirdOctave[j] = (float)BitConverter.ToSingle(overallBytes, d);
                                d += 4;
                            }
                            break;

                    }
                }


                // The CRC covers the first header-length bytes of the buffer. It has to be
                // computed before the footer read, which overwrites the start of the same buffer.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.rangeDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.rangeDataFooter));
                m_overallFile.rangeDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                // The range block's footer must carry the generic ETBlock end tag rather than a
                // block-specific one.
                if (crc == m_overallFile.rangeDataFooter.crc && m_overallFile.rangeDataFooter.endtag == BlockFooterTagSpartan.ETBlock)
                {
                    ++parseSuccesses;
                }

            }

            return parseSuccesses;
        }

        /// <summary>
        /// Validates the post-cal block's header, which is decoded from the header bytes Parse left
        /// in the buffer: the tag must be STPostCalData, the version at least PrePostCalVersion,
        /// and the length from 1 to the buffer size. On failure the stream is not advanced further
        /// and the count is returned unchanged.
        /// </summary>
        private int ParsePostCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.postCalDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
            if (m_overallFile.postCalDataHeader.starttag == BlockHeaderTagSpartan.STPostCalData &&
                m_overallFile.postCalDataHeader.ver >= SpartanConstants.PrePostCalVersion &&
                m_overallFile.postCalDataHeader.length > 0 &&
                m_overallFile.postCalDataHeader.length <= overallBytes.Length)
            {
                // The body size is the marshalled size of PrePostCalSpartan_v2_t, not the header
                // length. The header length is used only as the CRC span.
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.postCalData));
                m_overallFile.postCalData = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes);
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.postCalDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.postCalDataFooter));
                m_overallFile.postCalDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.postCalDataFooter.crc && m_overallFile.postCalDataFooter.endtag == BlockFooterTagSpartan.ETPostCalData)
                {
                    // The record's PostCal is assigned only after both the CRC and the
                    // ETPostCalData end tag match.
                    dataRec.PostCal = m_overallFile.postCalData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Same sequence as the post-cal handler and the same body struct, but it requires the
        /// STPreCalData start tag and the ETPreCalData end tag and fills PreCal.
        /// </summary>
        private int ParsePreCal(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.preCalDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
            if (m_overallFile.preCalDataHeader.starttag == BlockHeaderTagSpartan.STPreCalData &&
                m_overallFile.preCalDataHeader.ver >= SpartanConstants.PrePostCalVersion &&
                m_overallFile.preCalDataHeader.length > 0 &&
                m_overallFile.preCalDataHeader.length <= overallBytes.Length)
            {
                // The body is read and decoded before the CRC is taken over the same buffer bytes.
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.preCalData));
                m_overallFile.preCalData = LDConvert.ByteArrayToStruct<PrePostCalSpartan_v2_t>(overallBytes);
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.preCalDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.preCalDataFooter));
                m_overallFile.preCalDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.preCalDataFooter.crc && m_overallFile.preCalDataFooter.endtag == BlockFooterTagSpartan.ETPreCalData)
                {
                    dataRec.PreCal = m_overallFile.preCalData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Reads ProfileGraphPoints four-byte floats into m_overallFile.profileData. The footer
        /// must carry the generic ETBlock end tag, and ProfileData is set only when the CRC and
        /// that tag match.
        /// </summary>
        private int ParseProfile(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.profileDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);
            if (m_overallFile.profileDataHeader.starttag == BlockHeaderTagSpartan.STProfData &&
                m_overallFile.profileDataHeader.ver >= SpartanConstants.ProfileDataVersion &&
                m_overallFile.profileDataHeader.length > 0 &&
                m_overallFile.profileDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, SpartanConstants.ProfileGraphPoints * 4);
                for (int d = 0; d < SpartanConstants.ProfileGraphPoints; ++d)
                {
                    // Point d comes from bytes d*4 to d*4+3; for example, point 3 uses bytes 12 to
                    // 15.
                    m_overallFile.profileData[d] = BitConverter.ToSingle(overallBytes, d * 4);
                }
                // The CRC span is the header length, which may differ from the
                // ProfileGraphPoints*4 bytes just read.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.profileDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.profileDataFooter));
                m_overallFile.profileDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.profileDataFooter.crc && m_overallFile.profileDataFooter.endtag == BlockFooterTagSpartan.ETBlock)
                {
                    dataRec.ProfileData = m_overallFile.profileData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the daily block: it checks STDailyData and DailyDataVersion, reads a
        /// DailyNoise_t by its marshalled size, and requires the ETDailyData end tag before filling
        /// DailyNoise.
        /// </summary>
        private int ParseDaily(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.dailyDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.dailyDataHeader.starttag == BlockHeaderTagSpartan.STDailyData &&
                m_overallFile.dailyDataHeader.ver >= SpartanConstants.DailyDataVersion &&
                m_overallFile.dailyDataHeader.length > 0 &&
                m_overallFile.dailyDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.dailyData));
                m_overallFile.dailyData = LDConvert.ByteArrayToStruct<DailyNoise_t>(overallBytes);

                // Computed before the footer read reuses the buffer start.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.dailyDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.dailyDataFooter));
                m_overallFile.dailyDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.dailyDataFooter.crc && m_overallFile.dailyDataFooter.endtag == BlockFooterTagSpartan.ETDailyData)
                {
                    dataRec.DailyNoise = m_overallFile.dailyData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the Ln block. Unlike the other handlers, it requires only a positive header
        /// length with no buffer-size bound, and its CRC spans the marshalled size of
        /// LnDataSpartan_t instead of the header length.
        /// </summary>
        private int ParseLnData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.lnDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.lnDataHeader.starttag == BlockHeaderTagSpartan.STLnData &&
                m_overallFile.lnDataHeader.ver >= SpartanConstants.LnDataVersion &&
                m_overallFile.lnDataHeader.length > 0)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.lnData));
                m_overallFile.lnData = LDConvert.ByteArrayToStruct<LnDataSpartan_t>(overallBytes);

                UInt16 crc = Crc.Crc16(0, overallBytes, 0, Marshal.SizeOf(m_overallFile.lnData));
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.lnDataFooter));
                m_overallFile.lnDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                // LnData reaches the record only when the CRC and the ETLnData end tag both match.
                if (crc == m_overallFile.lnDataFooter.crc && m_overallFile.lnDataFooter.endtag == BlockFooterTagSpartan.ETLnData)
                {
                    dataRec.LnData = m_overallFile.lnData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the exceedance block: it checks STExcdData and ExcdDataVersion, decodes an
        /// ExcdDataSpartan_t, and requires the ETExcdData end tag before filling ExcdData.
        /// </summary>
        private int ParseExcd(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.excdDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.excdDataHeader.starttag == BlockHeaderTagSpartan.STExcdData &&
                m_overallFile.excdDataHeader.ver >= SpartanConstants.ExcdDataVersion &&
                m_overallFile.excdDataHeader.length > 0 &&
                m_overallFile.excdDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.excdData));
                m_overallFile.excdData = LDConvert.ByteArrayToStruct<ExcdDataSpartan_t>(overallBytes);

                // CRC over the header-length bytes, taken before the footer read overwrites them.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.excdDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.excdDataFooter));
                m_overallFile.excdDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.excdDataFooter.crc && m_overallFile.excdDataFooter.endtag == BlockFooterTagSpartan.ETExcdData)
                {
                    dataRec.ExcdData = m_overallFile.excdData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the OBA block: it checks STObaData and ObaDataVersion, decodes an
        /// ObaData48Bins_t, and requires the ETObaData end tag before filling ObaData.
        /// </summary>
        private int ParseOba(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.obaDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.obaDataHeader.starttag == BlockHeaderTagSpartan.STObaData &&
                m_overallFile.obaDataHeader.ver >= SpartanConstants.ObaDataVersion &&
                m_overallFile.obaDataHeader.length > 0 &&
                m_overallFile.obaDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.obaData));
                m_overallFile.obaData = LDConvert.ByteArrayToStruct<ObaData48Bins_t>(overallBytes);

                // The CRC must come before the footer read, since both use the start of the shared
                // buffer.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.obaDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.obaDataFooter));
                m_overallFile.obaDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.obaDataFooter.crc && m_overallFile.obaDataFooter.endtag == BlockFooterTagSpartan.ETObaData)
                {
                    dataRec.ObaData = m_overallFile.obaData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the overall measurement block: it checks STOvData and OverallDataVersion,
        /// decodes an OverallDataSpartan_t, and requires the ETOvData end tag before filling
        /// OverallData.
        /// </summary>
        private int ParseOverallData(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.overallDataHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.overallDataHeader.starttag == BlockHeaderTagSpartan.STOvData &&
                m_overallFile.overallDataHeader.ver >= SpartanConstants.OverallDataVersion &&
                m_overallFile.overallDataHeader.length > 0 &&
                m_overallFile.overallDataHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.overallData));
                m_overallFile.overallData = LDConvert.ByteArrayToStruct<OverallDataSpartan_t>(overallBytes);

                // Taken over the body bytes still in the buffer, before the footer replaces them.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.overallDataHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.overallDataFooter));
                m_overallFile.overallDataFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.overallDataFooter.crc && m_overallFile.overallDataFooter.endtag == BlockFooterTagSpartan.ETOvData)
                {
                    dataRec.OverallData = m_overallFile.overallData;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the measurement settings block: it checks STMeasSettings and
        /// MeasSettingsVersion, decodes a MeasSettingsSpartan_t, and requires the ETMeasSettings
        /// end tag before filling MeasSettings.
        /// </summary>
        private int ParseMeasSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.measurementSettingsHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.measurementSettingsHeader.starttag == BlockHeaderTagSpartan.STMeasSettings &&
                m_overallFile.measurementSettingsHeader.ver >= SpartanConstants.MeasSettingsVersion &&
                m_overallFile.measurementSettingsHeader.length > 0 &&
                m_overallFile.measurementSettingsHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.measurementSettings));
                m_overallFile.measurementSettings = LDConvert.ByteArrayToStruct<MeasSettingsSpartan_t>(overallBytes);

                // Computed before the footer read, which reuses the buffer start.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.measurementSettingsHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.measurementSettingsFooter));
                m_overallFile.measurementSettingsFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.measurementSettingsFooter.crc && m_overallFile.measurementSettingsFooter.endtag == BlockFooterTagSpartan.ETMeasSettings)
                {
                    dataRec.MeasSettings = m_overallFile.measurementSettings;
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the system settings block. Here the body read is exactly the header length, so
        /// the number of bytes consumed comes from the file, not from the struct size.
        /// </summary>
        private int ParseSysSettings(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.systemSettingsHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.systemSettingsHeader.starttag == BlockHeaderTagSpartan.STSysSettings &&
                m_overallFile.systemSettingsHeader.ver >= SpartanConstants.SystemSettingsVersion &&
                m_overallFile.systemSettingsHeader.length > 0 &&
                m_overallFile.systemSettingsHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, m_overallFile.systemSettingsHeader.length);
                m_overallFile.systemSettings = LDConvert.ByteArrayToStruct<SysSettingsSpartan_t>(overallBytes);

                // The CRC spans the same header-length bytes that were just read as the body.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.systemSettingsHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.systemSettingsFooter));
                m_overallFile.systemSettingsFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.systemSettingsFooter.crc && m_overallFile.systemSettingsFooter.endtag == BlockFooterTagSpartan.ETSysSettings)
                {
                    // The record gets a new struct built from the listed fields only. Any field
                    // not named in this initializer keeps its default value, so a field added to
                    // SysSettingsSpartan_t reaches the record only if it is added here too.
                    dataRec.SysSettings = new SysSettingsSpartan_t()
                    {
                        AutoOffTime = m_overallFile.systemSettings.AutoOffTime,
                        BLEAuthKey = m_overallFile.systemSettings.BLEAuthKey,
                        CalLevel = m_overallFile.systemSettings.CalLevel,
                        DateFormat = m_overallFile.systemSettings.DateFormat,
                        dBReference = m_overallFile.systemSettings.dBReference,
                        DecimalChar = m_overallFile.systemSettings.DecimalChar,
                        Language = m_overallFile.systemSettings.Language,
                        NoiseLevel = m_overallFile.systemSettings.NoiseLevel,
                        AutoStoreEnable = m_overallFile.systemSettings.AutoStoreEnable,
                        ModemEnable = m_overallFile.systemSettings.ModemEnable,
                        ModemHost = m_overallFile.systemSettings.ModemHost,
                        ModemPeriod = m_overallFile.systemSettings.ModemPeriod,
                        ModemPort = m_overallFile.systemSettings.ModemPort,
                    };
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }

        /// <summary>
        /// Handles the device info block. Like the system settings handler, it reads exactly the
        /// header length as the body, and it requires the ETDeviceInfo end tag before copying
        /// anything to the record.
        /// </summary>
        private int ParseDeviceInfo(Stream source, SpartanRecord dataRec, byte[] overallBytes, int parseSuccesses)
        {
            m_overallFile.deviceInfoHeader = LDConvert.ByteArrayToStruct<BlockHeaderSpartan_t>(overallBytes);

            if (m_overallFile.deviceInfoHeader.starttag == BlockHeaderTagSpartan.STDeviceInfo &&
                m_overallFile.deviceInfoHeader.ver >= SpartanConstants.DeviceInfoVersion &&
                m_overallFile.deviceInfoHeader.length > 0 &&
                m_overallFile.deviceInfoHeader.length <= overallBytes.Length)
            {
                source.Read(overallBytes, 0, m_overallFile.deviceInfoHeader.length);
                m_overallFile.deviceInfo = LDConvert.ByteArrayToStruct<DeviceInfoSpartan_t>(overallBytes);

                // The CRC span and the body read both use the header length.
                UInt16 crc = Crc.Crc16(0, overallBytes, 0, m_overallFile.deviceInfoHeader.length);
                source.Read(overallBytes, 0, Marshal.SizeOf(m_overallFile.deviceInfoFooter));
                m_overallFile.deviceInfoFooter = LDConvert.ByteArrayToStruct<BlockFooterSpartan_t>(overallBytes);
                if (crc == m_overallFile.deviceInfoFooter.crc && m_overallFile.deviceInfoFooter.endtag == BlockFooterTagSpartan.ETDeviceInfo)
                {
                    dataRec.DeviceInfo = m_overallFile.deviceInfo;
                    // Trim('\0') strips NUL padding from both ends of the fixed-width strings; for
                    // example, "AB\0\0" becomes "AB".
                    dataRec.Model = m_overallFile.deviceInfo.Model.Trim('\0');
                    dataRec.SerialNumber = m_overallFile.deviceInfo.SerialNumber.Trim('\0');
                    dataRec.FwVersion = m_overallFile.deviceInfo.FWVersion.Trim('\0');
                    dataRec.Manufacturer = m_overallFile.deviceInfo.Manufacturer.Trim('\0');
                    ++parseSuccesses;
                }
            }

            return parseSuccesses;
        }
    }
}
