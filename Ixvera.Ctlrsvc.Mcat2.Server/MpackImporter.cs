/*
 * Imports a zipped media pack into the media repository and catalog. Import hashes the zip to name
 * its extraction folder, unzips it, and treats each folder three levels below as one media family
 * set. PrepareImportFamilyFromPack reads that folder's family description, checks versions,
 * profiles and halftones, moves profile files to generated names, parses the media items and runs
 * them through the first converter that applies. Families and media from all folders collect in
 * two shared lists, which are then stored in the repository and committed to the catalog in one
 * scheduled commit. Helpers report a per-folder failure by filling the importResult field before
 * throwing, and Import logs it after catching.
 */
using System.Collections.Generic;

namespace Ixvera.Ctlrsvc.Mcat2
{
	using IFace.Colori;
	using IFace.Flogi;
	using IFace.Mcat;
	using MCat2.MediaPacks;
	using MCat2.Exceptions;
	using Proglibs.Dus;
	using Utils;
	using System;
	using System.Linq;
	using System.IO;
	using System.Xml.Linq;
	using System.Security.Cryptography;


	internal sealed class MpackImporter
	{
		/// <summary>
		/// Handed to each Iterator, both for parsing a folder and for the final catalog commit.
		/// </summary>
		private readonly Storage storage;
		/// <summary>
		/// Supplies the output profiles that each halftone profile file is parsed with and whose
		/// names are compared for reuse.
		/// </summary>
		private readonly Ixvera.IFace.Colori.IConfiguration colorConfiguration;
		private readonly MediaPackRepository repository;
		/// <summary>
		/// Status of the folder being imported, reset at the start of each family set folder.
		/// Helpers set its fields just before they throw, so Import can log the failure with its
		/// family name and details. Because it is a struct held in a field, each assignment changes
		/// this instance's copy in place.
		/// </summary>
		private ImportResult importResult;
		/// <summary>
		/// Only filled while Import walks the family set folders; it is set to null afterwards.
		/// </summary>
		private List<IMpackConverter> mpackConverters;

		internal MpackImporter(Storage storage, IFace.Colori.IConfiguration colorConfiguration, MediaPackRepository repository)
		{
			this.storage = storage;
			this.colorConfiguration = colorConfiguration;
			this.repository = repository;
		}

		/// <summary>
		/// The order matters: PrepareImportFamilyFromPack takes the first converter whose
		/// AppliesToFamily accepts the family, so the default converter is only reached when the
		/// two before it decline. The list is rebuilt on each import because the downgrade
		/// converter takes the split flag.
		/// </summary>
		private void LoadMpackConverters(bool splitMediaFamiliesPerMediaPrintMode)
		{
			this.mpackConverters = new List<IMpackConverter>
			{
				new LegacyMpackConversion(repository.Server),
				new MpackDowngrade(repository.Server, splitMediaFamiliesPerMediaPrintMode),
				new DefaultMpackConverter(repository.Server)
			};
		}

		/// <summary>
		/// Returns ReadSuccessful only if at least one family received media and the catalog commit
		/// neither failed nor reported CR_SUCCESS_IMMEDIATE. A failure in one folder is logged and
		/// that folder is skipped; its error code is returned only when no folder at all could be
		/// prepared.
		/// </summary>
		public ReadMpackResult Import(string zipFileName, bool splitMediaFamiliesPerMediaPrintMode)
		{
			Dus.Assert(File.Exists(zipFileName), "File not found");
			Dus.Trace2("Import media pack: " + zipFileName);

			List<Media> mediaList = new List<Media>();
			var mediaFamilies = new List<MediaPackFamilyDescriptor>();
			// Pack folders are named by the SHA-256 of the zip content, so importing the same zip
			// twice finds the existing folder and is refused without deleting anything.
			string repositorypath = Constants.MediaPackRepositoryPath + Path.DirectorySeparatorChar;
			string packsegment = ComputeHash(zipFileName);
			if (Directory.Exists(repositorypath + packsegment))
			{
				repository.Server.LogMediaPackImport(
					MediaPackImportMediaPackImportResult.MediaPackImportMediaPackProcessingFailedForMediaPackImportResult,
					"Media pack already exists", "");
				return new ReadMpackResult {ResultCode = ReadMpackResultCode.InternalReadErrorForReadMpackResult};
			}

			// Default answer when no folder can be prepared; each catch block below replaces it,
			// so the last failing folder decides the code returned.
			ReadMpackResult result = new ReadMpackResult {ResultCode = ReadMpackResultCode.SomeErrorForReadMpackResult};

			// Set once any family set folder passes preparation; it decides whether the storing
			// phase runs at all.
			bool anyFolderPrepared = false;
			try
			{
				repository.UnZip(zipFileName, repositorypath + packsegment + Path.DirectorySeparatorChar);
			}
			catch (MediaPackExtractionException e)
			{
				Dus.Trace1(e.Message);
				repository.Server.LogMediaPackImport(
					MediaPackImportMediaPackImportResult.MediaPackImportMediaPackExtractionFailure, "", "");
				// Removes the zip and whatever was partly extracted.
				Clean(zipFileName, packsegment);
				return new ReadMpackResult {ResultCode = ReadMpackResultCode.SomeErrorForReadMpackResult};
			}

			Dus.Trace3("Media pack unzipped to: " + repositorypath + packsegment);

			LoadMpackConverters(splitMediaFamiliesPerMediaPrintMode);

			// Expected layout is pack/<dir>/<subdir>/<family set>; only folders at the third level
			// are imported, and files at the upper levels are ignored.
			foreach (var dir in Directory.EnumerateDirectories(repositorypath + packsegment))
			{
				foreach (var subdir in Directory.EnumerateDirectories(dir))
				{
					foreach (var mediafamilysetfolder in Directory.EnumerateDirectories(subdir))
					{
						// Cleared for each folder so a status left from the previous folder is not
						// logged again.
						importResult.familyName = "";
						importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackImportOkForMediaPackImportResult;
						importResult.resultDetails = "";
						var folderName = Path.GetFileName(mediafamilysetfolder);
						Dus.Trace3("Importing from " + mediafamilysetfolder);
						try
						{
							// Appends to mediaFamilies and mediaList only after the whole folder
							// has passed, so a folder that throws adds nothing to either list.
							PrepareImportFamilyFromPack(mediafamilysetfolder, packsegment, mediaFamilies, mediaList);
							anyFolderPrepared = true;
						}
						catch (MediaFamilyNameTooLongException e)
						{
							// Each catch maps its exception to a result code plus the arguments
							// its translated message needs, such as the family name and the
							// 40-character limit.
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.MediaFamilyNameTooLongWithArgsForReadMpackResult,
								TranslationArguments = new List<string>() {e.MediaFamilyName, e.MaxLength.ToString()}
							};
						}
						catch (UnableToLoadFileException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.UnableToLoadFileWithArgsForReadMpackResult,
								TranslationArguments = new List<string>() {e.FileName, folderName}
							};
						}
						catch (ProfileParseException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.ProfileParseExceptionForReadMpackResult,
								TranslationArguments = new List<string>() {e.ProfilePath}
							};
						}
						catch (MissingHalftonesException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.MissingHalftonesWithArgsForReadMpackResult,
								TranslationArguments = new List<string>()
								{
									folderName,
									e.PrintModeName,
									string.Join(", ", e.MissingHalftones)
								},
							};
						}
						catch (UnknownHalftonesException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.UnknownHalftonesWithArgsForReadMpackResult,
								TranslationArguments = new List<string>()
								{
									folderName,
									e.PrintModeName,
									string.Join(", ", e.UnknownHalftones)
								},
							};
						}
						catch (MissingProfilesException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.MissingProfilesWithArgsForReadMpackResult,
								TranslationArguments = new List<string>()
								{
									e.MediaFamilyName,
									e.PrintModeName
								}
							};
						}
						catch (MediaWithInvalidFamilyNameException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.MediaFamilyNameMismatchWithArgsForReadMpackResult,
								TranslationArguments = new List<string>()
									{e.MediaFamilyName, e.ExpectedFamilyName}
							};
						}
						catch (MediaFamilyAlreadyExistsException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.MediaFamilyAlreadyExistsWithArgsForReadMpackResult,
								TranslationArguments = new List<string>() {e.ItemId}
							};
						}
						catch (MediaPackVersionIncompatibleException e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.MediaPackVersionIncompatibleWithArgsForReadMpackResult,
								TranslationArguments = new List<string>()
								{
									e.ActualVersion.ToString(),
									e.ExpectedVersion.ToString()
								}
							};
						}
						catch (MediaCompatibilityVersionIncompatible e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode =
									ReadMpackResultCode.MediaCompatibilityVersionIncompatibleWithArgsForReadMpackResult,
								TranslationArguments = new List<string>()
								{
									e.ActualVersion.ToString(),
									e.ExpectedVersion.ToString()
								}
							};
						}
						catch (Exception e)
						{
							Dus.Trace1(e.Message);
							result = new ReadMpackResult
							{
								ResultCode = ReadMpackResultCode.ProfileParseExceptionForReadMpackResult,
								TranslationArguments = new List<string>()
								{
									e.Message
								}
							};
						}
						// Only failures are logged here; successful families are logged once the
						// whole import has committed.
						if (importResult.result != MediaPackImportMediaPackImportResult.MediaPackImportMediaPackImportOkForMediaPackImportResult)
						{
							repository.Server.LogMediaPackImport(importResult.result, importResult.resultDetails,
								importResult.familyName);
						}
					}
				}
			}

			mpackConverters = null;

			// Nothing usable was found: the returned result is the last folder's error, or
			// SomeError when the pack had no third-level folders.
			if (!anyFolderPrepared)
			{
				Clean(zipFileName, packsegment);
				return result;
			}

			Dus.Trace3("Import media pack: files read and prepared for import");
			// Stays at no media found unless some family below receives at least one media item.
			var status = ReadMpackResultCode.ReadFailedDueToNoMediaFoundReadMpackResult;

			// Iterates over a copy because empty families are removed from mediaFamilies inside
			// the loop.
			foreach (var mfam in new List<MediaPackFamilyDescriptor>(mediaFamilies))
			{
				var familyEmpty = true;
				foreach (var media in mediaList)
				{
					Dus.Trace3(
						$"Checking media name: {media.Name}, family: {repository.GetMediaFamilyName(media)}, version: {media.ProductSpecificParameters.Version}");
					if (repository.GetMediaFamilyName(media).Equals(mfam.MediaFamily.Name))
					{
						// The family is stored in the repository just before its first media item,
						// and only if it has one.
						if (familyEmpty)
						{
							Dus.Trace3("Adding family to PackRepository: " + mfam.MediaFamily.Name);
							repository.StoreMediapackFamily(mfam);
							familyEmpty = false;
							status = ReadMpackResultCode.ReadSuccessfulReadMpackResult;
						}

						Dus.Trace3("Adding media to library for family: " + repository.GetMediaFamilyName(media));
						repository.StoreMediaItem(media);
					}
				}

				// A family with no matching media is logged and dropped, so it is not reported as
				// imported further down.
				if (familyEmpty)
				{
					Dus.Trace2("Empty family: " + mfam.MediaFamily.Name);
					repository.Server.LogMediaPackImport(MediaPackImportMediaPackImportResult.MediaPackImportMediaPackParseFailurForMediaPackImportResult,
						"No media found for media family", mfam.MediaFamily.Name);
					mediaFamilies.Remove(mfam);
				}
			}

			// All media from all prepared folders go through this single commit.
			var commitResult = ImportMediaToCatalog(mediaList);
			// A commit that reports nothing or a failure overrides a success from the storing
			// loop. With no media at all the commit fails, and that is reported as no media.
			if (commitResult == CommitResult.CR_SUCCESS_IMMEDIATE || mediaList.Count == 0)
				status = ReadMpackResultCode.ReadFailedDueToNoMediaFoundReadMpackResult;
			else if (commitResult == CommitResult.FAIL)
				status = ReadMpackResultCode.UnableToLoadFileWithArgsForReadMpackResult;

			// On failure the extracted pack folder and the zip are deleted.
			if (status != ReadMpackResultCode.ReadSuccessfulReadMpackResult)
			{
				repository.Server.LogMediaPackImport(MediaPackImportMediaPackImportResult.MediaPackImportMediaPackProcessingFailedForMediaPackImportResult,
					                     "Failed to import media to catalog", "");
				Clean(zipFileName, packsegment);
			}
			else
			{
				// Logs once per distinct OriginalName, so families that carry the same original
				// name are reported only once.
				foreach (var unitaryMediaFamily in mediaFamilies.Select(family => family.OriginalName).Distinct())
				{
					repository.Server.LogMediaPackImport(MediaPackImportMediaPackImportResult.MediaPackImportMediaPackImportOkForMediaPackImportResult, "", unitaryMediaFamily);
				}
			}

			repository.ClearMPackMedia();
			return new ReadMpackResult {ResultCode = status};
		}

		/// <summary>
		/// Builds a fresh Iterator, queues each media item and returns the result of its scheduled
		/// commit; with an empty list nothing is queued.
		/// </summary>
		private CommitResult ImportMediaToCatalog(List<Media> medialist)
		{
			Iterator it = new Iterator(storage, repository.Server);

			foreach (var media in medialist)
			{
				it.AddMedia(media);
			}

			return it.ScheduledCommit();
		}

		/// <summary>
		/// Handles one family set folder: reads and checks its family description, picks the
		/// converter, parses the media items, checks that each belongs to this family, and lets the
		/// converter produce the final families before both results are appended to the shared
		/// lists.
		/// </summary>
		private void PrepareImportFamilyFromPack(string mediafamilysetfolder, string packsegment,
			List<MediaPackFamilyDescriptor> tMediaFamilies, List<Media> tMediaList)
		{
			Dus.Trace2("Importing mediaset from: " + mediafamilysetfolder);
			// A fresh Iterator for each folder, so NumberOfMedia counts only this folder's items.
			Iterator it = new Iterator(storage, repository.Server);

			var mediaFamily = CollectMpackCmSetDescription(mediafamilysetfolder, packsegment, tMediaFamilies);

			// The first match in converter order wins.
			var converter = mpackConverters.Find(c => c.AppliesToFamily(mediaFamily));
			Dus.Assert(converter != null, "There must be a converter that should apply");
			// The chosen converter decides which parameter details the media items are parsed
			// with.
			CollectMpackMediaCatalog(mediafamilysetfolder, it, converter.ParamDetailsToParse);
			Dus.Trace3("Got media library items in iterator, adding them to list");

			int numMedia = it.NumberOfMedia;
			Dus.Trace3("Found " + numMedia + " media");

			var mediaList = new List<Media>();

			// CollectMpackMediaCatalog resets the iterator, so reading starts at the first parsed
			// item; three parsed items give three reads.
			while (numMedia-- > 0)
			{
				Media media;
				it.GetNextMediaInternal(out media);
				var name = repository.GetMediaFamilyName(media);
				// Every item must name the family described in the folder; the first one that does
				// not aborts the whole folder.
				if (!name.Equals(mediaFamily.MediaFamily.Name))
				{
					importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaFamilyNameMismatchForMediaPackImportResult;
					importResult.resultDetails = $"Inconsistent media family name '{name}'";
					throw new MediaWithInvalidFamilyNameException(name, mediaFamily.MediaFamily.Name);
				}

				mediaList.Add(media);
				Dus.Trace3("Template added to import list: " + name);
			}

			Dus.Trace2("FamilyName added to import list: " + mediaFamily.MediaFamily.Name);

			// Convert family
			ConvertAndAddMediaFamilies(converter, tMediaFamilies, mediaFamily, mediaList);

			tMediaList.AddRange(mediaList);
		}

		/// <summary>
		/// The converter may replace the family with several split or adjusted ones and update the
		/// media list to match. If any of them clashes by name with a family on the server, in the
		/// repository, or already collected in this import, the whole folder is rejected. Otherwise
		/// every print mode of each family is enabled and each family is appended.
		/// </summary>
		private void ConvertAndAddMediaFamilies(IMpackConverter converter, List<MediaPackFamilyDescriptor> tMediaFamilies,
			MediaPackFamilyDescriptor mediaFamily, List<Media> mediaList)
		{
			var splitOrAdjustedFamilies = converter.ConvertFamilyAndUpdateMediaList(mediaFamily, mediaList);

			if (splitOrAdjustedFamilies.Any(mf => IsDuplicate(tMediaFamilies, mf.MediaFamily)))
			{
				Dus.Trace2("Duplicate media family found, skipping mfam and profile info: " +
				           mediaFamily.MediaFamily.Name);
				importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackFamilyAlreadyExistsForMediaPackImportResult;
				throw new MediaFamilyAlreadyExistsException(mediaFamily.MediaFamily.Name);
			}

			splitOrAdjustedFamilies.ForEach(mf =>
			{
				mf.MediaFamily.PrintModes.ForEach(pm => pm.Enabled = true);
				tMediaFamilies.Add(mf);
			});
		}

		/// <summary>
		/// Parses mediadescription.xml into the iterator. A wrong version or a child element that
		/// is not a MediaItem is recorded as a parse error on the importer rather than thrown. Any
		/// exception while loading or parsing is rethrown as UnableToLoadFileException naming the
		/// file.
		/// </summary>
		private void CollectMpackMediaCatalog(string path, Iterator it, InternalParameterDetails paramDetailsToParse)
		{
			Importer importer = new Importer(repository.Server, paramDetailsToParse);

			try
			{
				var fileName = Path.Combine(path, "mediadescription.xml");
				XDocument doc = XDocument.Load(fileName);

				Dus.Trace2("mediadescription.xml loaded");

				XAttribute version = doc.Root.Attribute("version");

				// A missing version attribute is treated like a wrong one; the value is compared
				// only after the importer strips invalid characters.
				if (version == null || importer.RemoveInvalidChars(version.Value) != "1.1")
				{
					Dus.Trace2("Syntax error");
					importer.AddParseError(doc.Root, 0, ReadError.Error, "Error parsing version, should be: 1.1");
				}
				else
				{
					var mediaItems = doc.Root.Elements();
					// Item ids are 1-based and count only MediaItem elements; errors for other
					// elements use id 0.
					int id = 0;
					foreach (XElement media in mediaItems)
					{
						if (media.Name.LocalName == "MediaItem")
						{
							Dus.Trace2("Parsing media XElement");
							id++;
							importer.ParseOtsMediaPackItem(media, it, id);
							// The check runs after every item, so each item parsed while the count
							// is above the iterator's limit gets its own error.
							if (it.NumberOfMedia > it.MaxNumberOfMedia)
							{
								importer.AddParseError(media, id, ReadError.TooManyMedia, "Too many media");
							}
						}
						else
						{
							importer.AddParseError(media, 0, ReadError.Error,
								"Invalid media item: " + media.Name.LocalName);
						}
					}
				}
			}
			catch (Exception e)
			{
				throw new UnableToLoadFileException("mediadescription.xml", e);
			}

			Dus.Trace2("Media descriptions parsed");
			// Rewinds the iterator so the caller's GetNextMediaInternal loop starts with the first
			// item.
			it.Reset();
		}

		/// <summary>
		/// Loads the family description from the folder and checks it before anything is imported.
		/// The family name is recorded in importResult first, so every later failure is logged
		/// under that name. Pack and compatibility versions must form one of two accepted pairs,
		/// current or legacy. Each halftone profile file is confined to its profiles folder, moved
		/// to a generated name and parsed, and its Path is then rewritten to the new file name.
		/// </summary>
		private MediaPackFamilyDescriptor CollectMpackCmSetDescription(string foldername, string segmentName, List<MediaPackFamilyDescriptor> families)
		{
			Dus.Trace2("Reading pack info from " + foldername);
			MediaFamily mediaFamily = MediaFamily.FromXmlFile(foldername);
			importResult.familyName = mediaFamily.Name;
			Dus.Trace3("XML loaded");

			// Names longer than 40 characters are rejected; a name of exactly 40 passes.
			if (mediaFamily.Name.Length > 40)
			{
				importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaFamilyNameTooLongForMediaPackImportResult;
				importResult.resultDetails =
					$"Family name of {mediaFamily.Name.Length} is longer than {40}";
				throw new MediaFamilyNameTooLongException(mediaFamily.Name,
					40);
			}

			MediaPackFamilyDescriptor mediaPackFamilyDescriptor = new MediaPackFamilyDescriptor
			{
				PackSegment = segmentName,
				OriginalName = mediaFamily.Name,
				MediaFamily = mediaFamily
			};

			// Accepted pairs are the current pack version with the current compatibility version,
			// or the legacy pack version with the legacy compatibility version; any other pack
			// version is rejected outright.
			if (mediaFamily.MediaPackVersion == Constants.MediaPackVersion)
			{
				if (mediaFamily.MediaCompatibilityVersion != Constants.MediaCompatibilityVersion)
				{
					importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportIncompatibleMediaPackCompatibilityVersionForMediaPackImportResult;
					importResult.resultDetails =
						$"Version in media pack is {mediaFamily.MediaCompatibilityVersion}, but should be {Constants.MediaCompatibilityVersion}";
					throw new MediaCompatibilityVersionIncompatible(mediaFamily.MediaCompatibilityVersion,
						Constants.MediaCompatibilityVersion);
				}
			}
			else if (mediaFamily.MediaPackVersion == Constants.LegacyMediaPackVersion)
			{
				if (mediaFamily.MediaCompatibilityVersion != Constants.LegacyMediaCompatibilityVersion)
				{
					importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportIncompatibleMediaPackCompatibilityVersionForMediaPackImportResult;
					importResult.resultDetails =
						$"Version in media pack is {mediaFamily.MediaCompatibilityVersion}, but should be {Constants.LegacyMediaCompatibilityVersion}";
					throw new MediaCompatibilityVersionIncompatible(mediaFamily.MediaCompatibilityVersion, Constants.LegacyMediaCompatibilityVersion);
				}
			}
			else
			{
				importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportIncompatibleMediaPackVersionForMediaPackImportResult;
				importResult.resultDetails = $"Media pack version {mediaFamily.MediaPackVersion} is not supported";
				throw new MediaPackVersionIncompatibleException(mediaFamily.MediaPackVersion, Constants.MediaPackVersion);
			}

			Dus.Trace3($"Parsing media family info: {mediaFamily.Name} {mediaFamily.Version}");

			// Runs before any profile is moved, so a pack without profile folders fails before its
			// files are touched.
			CheckProfilesPresentForAllPrintModes(mediaPackFamilyDescriptor);

			MpackUtilities.ValidateAndConvertMediapackFamily(mediaFamily, repository.Server.AllInternalParameterDetails);

			IProfiles outputprofiles = colorConfiguration.GetOutputProfiles();
			// Only writes traces; a reused or repeated profile name does not stop the import.
			LogProfilesUnique(outputprofiles, families, mediaFamily);

			foreach (var printMode in mediaFamily.PrintModes)
			{

				MpackUtilities.ValidateAndConvertMediapackPrintmode(printMode.Parameters, mediaFamily.Parameterdetails, repository.Server.PrintModeInternalParameterDetails);
				Dus.Trace3("printmode initialized");
				CheckHalftoneNamesValid(printMode);

				foreach (var halftoneProfile in printMode.HalftoneProfiles)
				{
					// Current packs keep profiles per print mode under profiles/<print mode id>;
					// legacy packs use one shared profiles folder.
					string printModeProfilesPath =
						mediaFamily.MediaPackVersion == Constants.MediaPackVersion
							? Path.Combine("profiles", printMode.Id.ToString())
							: "profiles";

					string packPath = repository.GetMediaPackPath(mediaPackFamilyDescriptor);
					string profilesFolder = Path.Combine(packPath, printModeProfilesPath);

					string originalProfilePath =
						Path.Combine(repository.GetMediaPackPath(mediaPackFamilyDescriptor),
						printModeProfilesPath, halftoneProfile.Path);

					// Rejects a profile path that resolves outside its folder, such as ../x.icc,
					// or an absolute path, which Path.Combine would return unchanged. An empty
					// path resolves to the folder itself and fails too.
					if (!IsInsideFolder(packPath, profilesFolder) || !IsInsideFolder(profilesFolder, originalProfilePath))
					{
						importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackProfileInvalidForMediaPackImportResult;
						importResult.resultDetails = $"Profile {halftoneProfile.Profile} is invalid";
						throw new ProfileParseException(
							$"{mediaPackFamilyDescriptor.MediaFamily.Name}\\{printModeProfilesPath}\\{halftoneProfile.Path}");
					}

					// The file is moved before it is parsed, so the parser reads it under the
					// generated name.
					string fullProfilePath =
						MoveProfileToSafePath(mediaPackFamilyDescriptor, printMode, originalProfilePath);

					if (!outputprofiles.Parse(halftoneProfile.Profile, "en_US", fullProfilePath,
						out var profile))
					{
						importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackProfileInvalidForMediaPackImportResult;
						importResult.resultDetails = $"Profile {halftoneProfile.Profile} is invalid";
						throw new ProfileParseException(
							$"{mediaPackFamilyDescriptor.MediaFamily.Name}\\{printModeProfilesPath}\\{halftoneProfile.Path}");
					}

					// Only the generated file name is stored, not its folder.
					halftoneProfile.Path = Path.GetFileName(fullProfilePath);
				}
			}

			return mediaPackFamilyDescriptor;
		}

		/// <summary>
		/// Flattens the profile names of all print modes. A repeat within the family is traced.
		/// Otherwise the names are checked against the installed output profiles and against every
		/// family already in the repository or collected in this import, and any hit is traced.
		/// Nothing is thrown.
		/// </summary>
		private void LogProfilesUnique(IProfiles profiles, IEnumerable<MediaPackFamilyDescriptor> alreadyImportedFamilies, MediaFamily mediaFamily)
		{
			List<string> profilesInFamily =
				mediaFamily.PrintModes.SelectMany(p => p.HalftoneProfiles.Select(h => h.Profile)).ToList();

			if (profilesInFamily.Distinct().Count() != profilesInFamily.Count)
			{
				Dus.Trace1($"Duplicate profiles found in single family {mediaFamily.Name}.");
			}
			else
			{
				var allPreviouslyAndCurrentlyImportedFamilies = repository.MediaPackFamilyList.Concat(alreadyImportedFamilies).ToList();

				if (!profilesInFamily.TrueForAll(profile => !profiles.Contains(profile) && !allPreviouslyAndCurrentlyImportedFamilies.Exists(f => f.MediaFamily.PrintModes.Exists(p => p.HalftoneProfiles.Exists(h => h.Profile == profile)))))
				{
					Dus.Trace1($"Previously loaded or imported profiles found in family {mediaFamily.Name}.");
				}
			}
		}
		
		/// <summary>
		/// Moves the profile to a name generated by the repository, inside the same per-mode or
		/// shared profiles folder, and returns the new full path.
		/// </summary>
		private string MoveProfileToSafePath(MediaPackFamilyDescriptor mediaPackFamilyDescriptor, PrintMode printMode,
			string fullProfilePath)
		{
			var mediaFamily = mediaPackFamilyDescriptor.MediaFamily;
			string profilePathinPack = repository.GenerateSafeProfileFilename();
			string printModeProfilesPath =
				mediaFamily.MediaPackVersion == Constants.MediaPackVersion
					? Path.Combine("profiles", printMode.Id.ToString())
					: "profiles";
			
			string newPath =
				Path.Combine(repository.GetMediaPackPath(mediaPackFamilyDescriptor),
				printModeProfilesPath, profilePathinPack);

			File.Move(fullProfilePath, newPath);

			return newPath;
		}

		/// <summary>
		/// Compares full paths with the base forced to end in exactly one separator, so base
		/// C:\packs\ab does not match C:\packs\abc\f, and the folder itself does not count as
		/// inside. Case is ignored.
		/// </summary>
		private static bool IsInsideFolder(string baseFolder, string path)
		{
			string fullBase = Path.GetFullPath(baseFolder)
				.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			string fullPath = Path.GetFullPath(path);
			return fullPath.StartsWith(fullBase, StringComparison.OrdinalIgnoreCase);
		}


		private void CheckHalftoneNamesValid(PrintMode printMode)
		{
			var halftonesInPrintModeAreAvailable = printMode.HalftoneProfiles.Select(h => h.Halftone).OrderBy(h => h).ToList();
			var availableHalftoneNames = repository.AvailableHalftones.OrderBy(h => h).ToList();

			// Each print mode must use exactly the available halftones, after both lists are
			// sorted. A repeated halftone also fails the comparison, and is reported as unknown.
			if (!availableHalftoneNames.SequenceEqual(halftonesInPrintModeAreAvailable))
			{
				Dus.Trace2($"Unexisting or too few halftone names in print mode {printMode.Name}. " +
				           $"Halftone names in printmode: {string.Join(", ", halftonesInPrintModeAreAvailable)}. " +
				           $"Available halftone names: {string.Join(", ", availableHalftoneNames)}.");

				// Missing is a set difference: available names the print mode never uses. For
				// example, available A,B against mode A gives B.
				var missingHalftoneNames = availableHalftoneNames.Except(halftonesInPrintModeAreAvailable).ToList();
				// Unknown starts from the mode's names and loses one occurrence per available
				// name, so mode A,A,B against A,B leaves A, and mode A,C against A,B leaves C.
				var unknownHalftoneNames = halftonesInPrintModeAreAvailable.ToList();
				availableHalftoneNames.ForEach(h => unknownHalftoneNames.Remove(h));

				// Missing is checked first, so for mode A,C against A,B the missing B is reported,
				// not the unknown C.
				if (missingHalftoneNames.Count > 0)
				{
					importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackParseFailureDueToMissingHalftoneForMediaPackImportResult;
					importResult.resultDetails = $"Missing {missingHalftoneNames.Count} halftones";
					throw new MissingHalftonesException(printMode.Name, missingHalftoneNames, availableHalftoneNames);
				}

				if (unknownHalftoneNames.Count > 0)
				{
					importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackParseFailureDueToUnknownHalftoneForMediaPackImportResult;
					importResult.resultDetails = $"{unknownHalftoneNames.Count} unknown halftones";
					throw new UnknownHalftonesException(printMode.Name, unknownHalftoneNames, availableHalftoneNames);
				}
			}
		}

		/// <summary>
		/// A name clashes if the server already lists it, the repository holds it, or a family
		/// collected earlier in this import has it; all comparisons are exact and case-sensitive.
		/// </summary>
		private bool IsDuplicate(List<MediaPackFamilyDescriptor> families, MediaFamily mediaFamily)
		{
			return repository.Server.MediaFamilyNames.Exists(f => f.Equals(mediaFamily.Name)) ||
			       repository.FamilyInRepository(mediaFamily.Name) ||
			       families.Exists(f => f.MediaFamily.Name == mediaFamily.Name);
		}

		/// <summary>
		/// A pack needs a profiles folder, and current-version packs also need profiles/&lt;id&gt;
		/// for every print mode. The first gap throws MissingProfilesException, naming the first
		/// print mode when the whole profiles folder is absent.
		/// </summary>
		private void CheckProfilesPresentForAllPrintModes(MediaPackFamilyDescriptor mfam)
		{
			string packPath = repository.GetMediaPackPath(mfam);
			if (!Directory.Exists(Path.Combine(packPath, "profiles")))
			{
				Dus.Trace2($"Pack path: {packPath}; version: {mfam.MediaFamily.MediaPackVersion}");
				importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackParseFailureDueToMissingProfilesMediaPackImportResult;
				importResult.resultDetails = "No profiles in pack";
				throw new MissingProfilesException(mfam.MediaFamily.Name, mfam.MediaFamily.PrintModes.First().Name);
			}

			if (mfam.MediaFamily.MediaPackVersion == Constants.MediaPackVersion)
			{
				foreach (var printMode in mfam.MediaFamily.PrintModes)
				{
					if (!Directory.Exists(Path.Combine(packPath, "profiles", printMode.Id.ToString())))
					{
						Dus.Trace2($"Pack path: {packPath}; print mode id: {printMode.Id}");
						importResult.result = MediaPackImportMediaPackImportResult.MediaPackImportMediaPackParseFailureDueToMissingProfilesMediaPackImportResult;
						importResult.resultDetails = $"No profiles for media print mode id {printMode.Id}";
						throw new MissingProfilesException(mfam.MediaFamily.Name, printMode.Name);
					}
				}
			}
		}

		/// <summary>
		/// Returns the SHA-256 of the file's bytes as 64 uppercase hex digits, with the dashes from
		/// BitConverter removed. If the file cannot be opened the failure goes to Dus.Fatal, and an
		/// empty string is returned if that call returns.
		/// </summary>
		private static string ComputeHash(string filename)
		{
			string hashed = "";

			using SHA256 sha256 = SHA256.Create();

			try
			{
				using (FileStream fileStream = new FileStream(filename, FileMode.Open, FileAccess.Read))
				{
					fileStream.Position = 0;
					hashed = BitConverter.ToString(sha256.ComputeHash(fileStream)).Replace("-", string.Empty);
				}
			}
			catch (Exception e)
			{
				Dus.Fatal(
					$"Could not open file {filename}. " +
					$"Clients of MCAT should make sure that the filename provided is valid and the file can be opened. " +
					$"Exception: {e}");
			}

			return hashed;
		}

		/// <summary>
		/// Deletes the zip first, then the pack's extracted folder with all its contents.
		/// </summary>
		private void Clean(string zipFileName, string mpackFolderName)
		{
			if (File.Exists(zipFileName))
			{
				File.Delete(zipFileName);
			}

			// Without this guard an empty folder name would combine to the repository root itself,
			// and the recursive delete would remove every pack.
			if (mpackFolderName.Length == 0)
			{
				return;
			}

			var path = Path.Combine(Constants.MediaPackRepositoryPath, mpackFolderName);
			if (Directory.Exists(path))
			{
				DirectoryInfo directoryInfo = new DirectoryInfo(path);
				directoryInfo.Delete(true);
			}
		}

		/// <summary>
		/// familyName stays empty until the family description has loaded; result stays OK unless a
		/// helper records a failure.
		/// </summary>
		internal struct ImportResult
		{
			internal string familyName;
			internal MediaPackImportMediaPackImportResult result;
			internal string resultDetails;
		}
	}
}
