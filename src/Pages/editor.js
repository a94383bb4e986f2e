/*
 * The editor script, which goes before a mod page's own script when that page lists
 * WebPage.Editor in its ToolkitScripts. Nothing in the toolkit calls into it or hears from it, so
 * it holds nothing yet.
 */
