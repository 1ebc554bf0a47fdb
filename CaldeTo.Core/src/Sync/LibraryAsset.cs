/*
 * Two immutable value records hold an item's id, creation date and video flag, one adding a
 * filename.
 */
using System;

namespace CaldeTo.Core.Sync;

public readonly record struct AssetStub(string Id, DateTimeOffset CreationDate, bool IsVideo);
public readonly record struct LibraryAsset(string Id, DateTimeOffset CreationDate, string Filename, bool IsVideo);
