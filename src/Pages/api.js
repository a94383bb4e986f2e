/*
 * The page API, put in before the toolkit's other pages. Nothing in the toolkit calls into it or
 * hears from it, so it holds nothing yet.
 */
